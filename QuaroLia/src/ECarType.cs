namespace QuaroLia {
  /// <summary> The types of Car (Player, AI, AIBot etc) </summary>
  public enum ECarType : byte {
    /// <summary>   An enum constant representing the none option. </summary>
    None,

    /// <summary> The player controlled car </summary>
    Player,

    /// <summary> Bot is a Player controlled by the server-side AI </summary>
    AIBot,

    /// <summary>   An enum constant representing the ai option. </summary>
    AI,

    /// <summary>   An enum constant representing the safety car option. </summary>
    SafetyCar,
  }
}
