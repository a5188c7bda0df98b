namespace LANNOLIX.NewRelic
{
	public struct EventBytes
	{
		public byte[] bytes;
		// The bytes of the array in use; a pooled buffer may be longer.
		public int length;
	}
}
