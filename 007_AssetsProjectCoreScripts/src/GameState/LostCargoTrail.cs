namespace Assets.Project.Core.Scripts.GameState
{
	/// <summary>
	/// Lines for the lost cargo request: Elias's reminders, the crate and the thief.
	/// </summary>
	public static class LostCargoTrail
	{
		/// <summary>
		/// The thief check comes first, so once the thief is beaten the crate line is skipped even
		/// though the crate flag is also set. Unset keys read as -1, which gives BeforeCrate.
		/// </summary>
		public static string[] Reminder
		{
			get
			{
				if (Storage.Player.Get("core:request/lost_cargo/thief", -1) == 1) return AfterVictory;
				if (Storage.Player.Get("core:request/lost_cargo/crate", -1) == 1) return AfterCrate;
				return BeforeCrate;
			}
		}

		// Read at the crate.
		public static readonly string[] CrateLines = new[] { "It's locked... and these marks look fresh.", "Someone still comes here. Better return at night." };
		// Reply before the crate has been found.
		public static readonly string[] BeforeCrate = new[] { "Past the sheaves, at the far edge of the wheat field. Look for my fox mark on the crate." };
		// Reply once the crate has been found.
		public static readonly string[] AfterCrate = new[] { "My fox mark? Then you've found it. I've seen them gather there after dark. Mind yourself." };
		/// <summary>
		/// Reply once the thief flag is set, whatever the crate flag says.
		/// </summary>
		public static readonly string[] AfterVictory = new[] { "Bring back what you found. I'll make room here on the stall." };

		public const string CrateNotice = "Return to Elias's crate after dark.";
		public const string EmptyTopic = "I found your crate.";
		public const string CargoLine = "This must be Elias's cargo...";
		public const string ThiefFast = "Hmph... quick.";
		public const string HeroAccuses = "So you're the thief.";
		public const string ThiefThreat = "And you've just found something you shouldn't have.";
	}
}
