namespace BELRAVEL.Content.Reading
{
	/// <summary>
	/// Handle of an asset lifetime: what loads under a session is cached with it and disposed when
	/// the session is freed. The four static sessions live for the whole run.
	/// </summary>
	public sealed class AssetSession
	{
		public static readonly AssetSession Immortal = new AssetSession();
		public static readonly AssetSession Core = new AssetSession();
		public static readonly AssetSession Deferred = new AssetSession();
		public static readonly AssetSession ShaderModel3 = new AssetSession();
	}
}
