/*
 * Team identities for cars: Player and Rival first, then ten named teams, and Safety last.
 */
using UnityEngine;
using UnityEngine.Assertions;

namespace QuaroLia
{
    public enum Team
    {
        Player,
        Rival,
        Mercedes,
        Ferrari,
        Redbull,
        Forceindia,
        Williams,
        Renault,
        Tororosso,
        Haas,
        Mclaren,
        Sauber,
        Safety,
    }
}
