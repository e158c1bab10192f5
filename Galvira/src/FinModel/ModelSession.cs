namespace Galvira.FinModel
{
	/// <summary>
	/// The wallet open in the program; the program sets Singleton when it opens one.
	/// </summary>
	public class ModelSession
	{
		public ModelSession(Model aModel)
		{
			Model = aModel;
		}

		public static ModelSession Singleton { get; set; }

		public Model Model { get; }
	}
}
