/*
 * The outcome of a race between the player and the rival, including a draw.
 */
using Zalnovia.Core.UDP;
using UnityEngine;

public enum RaceResult
{
    PlayerWon,
    RivalWon,
    Draw,
};
