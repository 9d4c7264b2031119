namespace BELRAVEL.Content.Reading
{
	/// <summary>
	/// Called once every asset of the batch it was added with has loaded.
	/// </summary>
	public interface ILoadCompleteSubscriber
	{
		void LoadComplete();
	}
}
