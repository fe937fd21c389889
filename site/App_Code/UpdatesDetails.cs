/*
 * Keeps one shared text timestamp in a static field, with no logic.
 */
namespace GarleVia
{
	public class UpdatesDetails
	{
		#region Methods

		public UpdatesDetails()
		{
		}

		#endregion

		#region Fields

		/// <summary>
		/// Not const or readonly, so any code may reassign this value.
		/// </summary>
		public static string Last_UpdateOn_Date = "16 Oct. 2020 21:12:33:310";

		#endregion
	}
}
