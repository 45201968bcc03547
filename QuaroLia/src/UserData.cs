/*
 * Holds a user's name, flag count and social ID, with static helpers that make guest names and
 * rival flag counts.
 */
using System;
using UnityEngine;
public class UserData
{
    public string UserName;
    public int FlagCount;
    public string SocialID;


    public static string FakeUserName()
    {
        int seed = (int)DateTime.UtcNow.Ticks;
        var rnd = new System.Random(seed);
        var num = rnd.Next(999999);
        return "Guest"+num.ToString("000000");
    }

    public static string FakeUserNameFromID(string zalnoviaID) 
    {
        int num = Mathf.Abs(zalnoviaID.GetHashCode() % 1000000);
        return "Guest" + num.ToString("000000");
    }

    public static int FakeRivalFlags(int playerFlags) {
        System.Random rnd = new System.Random();
        // Next(-3,3) yields -3 to 2, and the result is floored at 0.
        return Mathf.Max(0, playerFlags + rnd.Next(-3,3));
    }

}
