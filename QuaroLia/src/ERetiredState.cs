/*
 * The byte reason a car left the race, or None.
 */
using UnityEngine;

namespace QuaroLia
{
    public enum ERetiredState: byte {
        None,
        OutOfFuel,
        Crashed,
        RemovedFromTrack
    }
}
