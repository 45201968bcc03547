/*
 * Receiving half of DummyClient. HandleNetworkMessage sets flags that tell other code a reply is
 * due, resends a qualifying setup on each RaceTickFast and logs qualifying results. After
 * RaceFinished arrives, it ignores every later message.
 */
using System.Diagnostics;
using QuaroLia;
using QuaroLia.Messages;
using Zalnovia.Core;
using Zalnovia.Core.UDP;
using Debug = System.Diagnostics.Debug;

namespace QuaroLia
{
  public partial class DummyClient : IClientNetworkReceiver
  {
    /// <summary>
    /// These flags are only ever set to true in this file.
    /// </summary>
    public bool NeedsToSendReadyMessage = false;
    public bool NeedsToSendLapWatchedMessage = false;
    private bool m_disconnected = false;

    public void HandleNetworkMessage(UDPMessageBase request)
    {
      if (m_disconnected)
      {
        return;
      }

      // Any RaceTickFast triggers a new send-out, so the client resends a setup on every
      // update it receives.
      if (request is RaceTickFast)
      {
        sendUpdatedQualifyingSetup();
      }

      if (request.GetMessagePayloadType() == (int) F1MessageTypes.RaceReady)
      {
        NeedsToSendReadyMessage = true;
      }

      if (request.GetMessagePayloadType() == (int) F1MessageTypes.QualifyingResults)
      {
        var msg = (QualifyingResults) request;
        NeedsToSendLapWatchedMessage = true;
        string timeString = string.Empty;
        foreach (float lapTime in msg.LapTimes)
        {
          timeString += lapTime + ", ";
        }
        HDebug.LogFormat("Laptimes received by player {0}: {1}", PlayerTeamIndex, timeString);

        // Logs four alternate-tyre runs, two per tyre type, where i / 2 maps runs 0 and 1 to type
        // 0 and runs 2 and 3 to type 1. AltTyreRuns must hold at least four entries.
        for (int i = 0; i < 4; i++)
        {
          var tyreType = i / 2;
          var qualifyingRun = msg.AltTyreRuns[i];
          HDebug.LogFormat("Car {0}-{1} got {2} on {3}", PlayerTeamIndex, tyreType, qualifyingRun.Time, qualifyingRun.Tyres);

        }
      }

      if (request.GetMessagePayloadType() == (int) F1MessageTypes.RaceFinished)
      {
        HDebug.Log(string.Format("Player {0} received RaceFinished", PlayerTeamIndex));
        // The check at the top of HandleNetworkMessage reads this flag, so this is the last
        // message handled.
        m_disconnected = true;
      }
    }
  }
}
