/*
 * Loads game data from JSON files under the static JSONFolder path with Newtonsoft.Json. Each
 * getter builds a relative path, and Load appends ".json" and deserializes the whole file into the
 * requested type. JSONFolder must be set before any call, and it needs its own trailing separator
 * because paths are joined by plain concatenation. GetAll lists a folder's .json files and loads
 * each one in turn.
 */
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Runtime.Serialization;
using System;

namespace QuaroLia
{
  public class DataService
  {
    public static string JSONFolder;

    private static T Load<T>(string path)
    {
      string json;
      // A missing file makes the StreamReader constructor throw, and nothing in this class catches
      // it.
      using (StreamReader reader = new StreamReader(JSONFolder + path + ".json"))
      {
        json = reader.ReadToEnd();
      }
      return JsonConvert.DeserializeObject<T>(json);
    }

    public static Weather GetWeather()
    {
      return Load<Weather>("WeatherSystem/Tropical");
    }

    public static TeamLoadoutData[] GetTeamLoadouts()
    {
      // The returned array keeps this order, so index i holds the team loaded from the name at
      // position i.
      string[] fileNames = new[]
      {
        "1_Mercedes_S1",
        "2_Ferrari_S1",
        "3_Redbull_S1",
        "4_Renault_S1",
        "5_Haas_S1",
        "6_McLaren_S1",
        "7_ForceIndia_S1",
        "8_ToroRosso_S1",
        "9_Sauber_S1",
        "10_Williams_S1"
      };

      var teams = new TeamLoadoutData[fileNames.Length];
      for (var i = 0; i < fileNames.Length; ++i)
      {
        teams[i] = Load<TeamLoadoutData>("TeamLoadout/" + fileNames[i]);
      }

      return teams;
    }

    public static TrackLayout GetTrackLayoutByGUID(string guid)
    {
      return Load<TrackLayout>(string.Format("TrackLayout/TrackLayout_{0}", guid));
    }

    public static ServerTrackData GetTrackData(string trackname)
    {
      return Load<ServerTrackData>("ServerTrackData/" + trackname);
    }

    public static string[] GetFileList(string folder)
    {
      // The extension test is case-insensitive, so .JSON files are included, and names come back
      // without folder or extension, ready for Load.
      return Directory.GetFiles(JSONFolder + folder + "/")
        .Where(f => Path.GetExtension(f).ToLower() == ".json")
        .Select(Path.GetFileNameWithoutExtension)
        .ToArray();
    }

    /// <summary>
    /// An empty folder yields an empty array, and the file order follows Directory.GetFiles, which
    /// does not promise sorting.
    /// </summary>
    public static T[] GetAll<T>(string folder)
    {
      var fileList = GetFileList(folder);

      var returnArray = new T[fileList.Length];

      for (int i = 0; i < fileList.Length; i++)
      {
        returnArray[i] = Load<T>(folder + "/" + fileList[i]);
      }

      return returnArray;
    }

    public static GameRules GetRules()
    {
      return Load<GameRules>("F1GameRulesData/F1 Default Game Rules");
    }

    public static SerializationBinder Binder = new QuaroLiaDLLBinder();
  }
}
