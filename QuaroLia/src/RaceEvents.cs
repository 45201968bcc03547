/*
 * Byte enums for pit stage, team orders, driving style and tyre compound; pit, style and tyre all
 * start at None.
 */
namespace QuaroLia
{
    public enum EPitState : byte
    {
        None,
        Queueing,
        TyreChange,
        Repairing,
    }

    public enum ETeamOrders : byte
    {
        Race,
        AllowPast,
    }

    public enum EDrivingStyle : byte
    {
        None,
        Conserve,
        Neutral,
        Attack
    }

    public enum ETyreType : byte
    {
        None,
        Soft,
        Hard,
        Wet
    }
}
