namespace Zalnovia.Core.UDP
{
	/// <summary>
	/// A session seen from both sides: the transport (backend) and the game (frontend).
	/// </summary>
	public interface ISessionMessageHandler : IBackendSessionMessageHandler, IFrontendSessionMessageHandler
	{
	}
}
