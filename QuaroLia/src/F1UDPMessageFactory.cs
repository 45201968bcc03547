/*
 * Turns an incoming message-type number and its payload reader into a typed message object for
 * protocol version 2. DeserializeMessage first rejects numbers that are not F1MessageTypes values,
 * then picks the matching class in a switch. Payloadless messages are built with no-argument
 * constructors and leave the reader untouched; the rest read their own fields from it in their
 * constructors. Every failure path logs through HDebug and returns null instead of throwing, so
 * callers must check the result for null.
 */
using System;
using Zalnovia.Core.UDP;


namespace QuaroLia {
    public class F1UDPMessageFactory : UDPMessageFactory {

        /// <summary>
        /// Every message's GetProtocolId returns this same constant, so the factory and the
        /// messages it builds report one version number.
        /// </summary>
        public const byte c_ProtocolVersion = 2;

        public F1UDPMessageFactory()
        {
        }
        /// <summary>
        /// Returns the byte constant widened to int.
        /// </summary>
        public int GetProtocolVersion(){
            return c_ProtocolVersion;
        }


        /// <summary>
        /// The caller gets either a fully read message or null, whether the type is unknown,
        /// unhandled or its payload fails to read.
        /// </summary>
        public UDPMessageBase DeserializeMessage(Int32 messageType, ByteArrayReader reader){

			// Numbers outside the enum are dropped here, before the cast, so the switch only ever
			// sees declared values.
			if( !Enum.IsDefined( typeof(F1MessageTypes), messageType )){
                HDebug.Log($"Ignoring undefined message type {messageType}");
                return null;
			}

			F1MessageTypes type = (F1MessageTypes)messageType;
            // Reader-based constructors run inside this try, so an exception while reading a
            // payload is logged and becomes null instead of reaching the caller.
            try {
                switch (type) {
                    // Cases with no reader argument carry no payload, so the reader position stays
                    // where it was.
                    case F1MessageTypes.QualifyingPlayerLoaded:
                        return new Messages.QualifyingPlayerLoaded();
                    case F1MessageTypes.QualifyingPlayerFinishedAnim:
                        return new Messages.QualifyingPlayerFinishedAnim();
                    case F1MessageTypes.QualifyingSendOut:
                        return new Messages.QualifyingSendOut(reader);
                    case F1MessageTypes.QualifyingPlayerReadyUp:
                        return new Messages.QualifyingPlayerReadyUp(reader);
                    case F1MessageTypes.SetBoost:
                        return new Messages.SetBoost(reader);
                    case F1MessageTypes.SetDrivingStyle:
                        return new Messages.SetDrivingStyle(reader);
                    case F1MessageTypes.ForfeitRace:
                        return new Messages.ForfeitRace();
                    case F1MessageTypes.QualifyingResults:
                        return new Messages.QualifyingResults(reader);
                    case F1MessageTypes.QualifyingFinishCountdown:
                        return new Messages.QualifyingFinishCountdown(reader);
                    case F1MessageTypes.RaceReady:
                        return new Messages.RaceReady(reader);
                    case F1MessageTypes.RaceCountdown:
                        return new Messages.RaceCountDown(reader);
                    case F1MessageTypes.RaceStarted:
                        return new Messages.RaceStarted();
                    case F1MessageTypes.RaceFinished:
                        return new Messages.RaceFinished(reader);
                    case F1MessageTypes.CarHasFinishedSector:
                        return new Messages.CarFinishedSector(reader);
                    case F1MessageTypes.CarHasFinishedLap:
                        return new Messages.CarFinishedLap(reader);
                    case F1MessageTypes.RaceTickFast:
                        return new Messages.RaceTickFast(reader);
                    case F1MessageTypes.RaceTickSlow:
                        return new Messages.RaceTickSlow(reader);
                    case F1MessageTypes.ScheduleWeatherChange:
                        return new Messages.WeatherUpdate(reader);
                    case F1MessageTypes.RaceModeSync:
                        return new Messages.RaceModeSync(reader);
                    case F1MessageTypes.PlayerSwappedForBot:
                        return new Messages.PlayerSwappedForBot();
                    case F1MessageTypes.DebugMakeThisFinalLap:
                        return new Messages.DebugMakeThisFinalLap();
                    case F1MessageTypes.DebugEndMatch:
                        return new Messages.DebugEndMatch(reader);
                    case F1MessageTypes.DebugCarBreakdown:
                        return new Messages.DebugCarBreakdown(reader);
                    case F1MessageTypes.PurchaseBoosts:
                        return new Messages.PurchaseBoosts(reader);
                    case F1MessageTypes.BoostPurchased:
                        return new Messages.BoostPurchased(reader);
                    case F1MessageTypes.UpdateTeamLivery:
                        return new Messages.UpdateTeamLivery(reader);
                    case F1MessageTypes.UpdateOpponentBoosts:
                        return new Messages.UpdateOpponentBoosts(reader);
                    case F1MessageTypes.SetPitState:
                        return new Messages.SetPitState(reader);
                    case F1MessageTypes.SetStartingTyres:
                        return new Messages.SetStartingTyres(reader);
                    case F1MessageTypes.TyresChangeStart:
                        return new Messages.TyresChangeStart(reader);
                    // Reached by enum values that exist but have no case, such as
                    // F1MessageTypes.Redirect, which MatchmakeRedirect sends; those messages come
                    // back as null.
                    default:
                        HDebug.Log($"Ignoring undefined message type {messageType}");
                        return null;
                }
            } catch (Exception e) {
                HDebug.Log($"Deserialization failed for {messageType}: {e}");
                return null;
            }
        }

    }
};
