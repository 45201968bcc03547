namespace Zalnovia.Core.UDP
{
	/// <summary>
	/// Lets the sender of a reliable message see when the other side has acked it.
	/// </summary>
	public class MessageHandle
	{
		public bool IsConfirmed
		{
			get;
			private set;
		}

		public void OnConfirmReceived()
		{
			IsConfirmed = true;
		}
	}
}
