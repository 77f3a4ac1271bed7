/*
 * Pairs raw byte content with a one-byte type tag.
 */
namespace FenteFen
{
	public struct Parameter
	{
		public byte Type;
		public byte[] content;

		public Parameter(byte[] content, byte type)
		{
			this.content = content;
			Type = type;
		}
	}
}
