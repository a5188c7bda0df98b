/*
 * An event that reports its UTF-8 size, writes its bytes and recycles itself.
 */
namespace LANNOLIX.NewRelic
{
	public interface IInsightsEvent
	{
		int byteSize { get; }
		void ToBytes(out EventBytes eventBytes);
		void Recycle();
	}
}
