/*
 * Kinds of car part, with fixed int values from GEARBOX 0 to REARWING 5.
 */
using UnityEngine;

public enum CarComponentType
{
    GEARBOX = 0,
    BRAKES = 1,
    ENGINE = 2,
    SUSPENSION = 3,
    FRONTWING = 4,
    REARWING = 5,
}
