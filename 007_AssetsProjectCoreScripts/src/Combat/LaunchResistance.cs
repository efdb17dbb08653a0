using System;

namespace Assets.Project.Core.Scripts.Combat
{
	/// <summary>
	/// Anti-stunlock for launch-type posture (Knockup/Knockdown) only. Each launch still inside
	/// <see cref="Window"/> seconds weakens the next one by <see cref="RepeatFactor"/>; once
	/// <see cref="Allowed"/> launches are inside the window, further launches contribute <b>0</b> -
	/// you can't launch-lock someone by air-juggling.
	/// </summary>
	public sealed class LaunchResistance
	{
		/// <summary>Launches allowed inside the window.</summary>
		public int Allowed = 2;

		/// <summary>Diminishing window, seconds.</summary>
		public float Window = 6f;

		/// <summary>Multiplier per earlier launch inside the window.</summary>
		public float RepeatFactor = 0.65f;

		/// <summary>
		/// At most 8 launch times are kept. Record drops the oldest once the buffer is full.
		/// </summary>
		private readonly float[] _times = new float[8];
		private int _count;

		/// <summary>Launches still inside the window.</summary>
		public int Recent(float now)
		{
			// Pruning happens in place and keeps the order, so entries stay oldest first.
			int keep = 0;
			for (int i = 0; i < _count; i++)
			{
				if (now - _times[i] < Window)
				{
					_times[keep++] = _times[i];
				}
			}
			_count = keep;
			return _count;
		}

		/// <summary>Multiplier for the next launch: RepeatFactor^recent, or zero once the quota is used.</summary>
		public float Factor(float now)
		{
			int recent = Recent(now);
			// Allowed of 0 or less zeroes every launch. With the defaults, launches inside 6 s
			// give factors of 1, then 0.65, then 0.
			if (recent >= Math.Max(0, Allowed))
			{
				return 0f;
			}
			float factor = 1f;
			for (int i = 0; i < recent; i++)
			{
				factor *= RepeatFactor;
			}
			return factor;
		}

		/// <summary>Record a launch that landed.</summary>
		public void Record(float now)
		{
			// Expired times are pruned first, so the buffer is only treated as full when it really
			// holds 8 times still in the window.
			Recent(now); // prune first
			if (_count == _times.Length)
			{
				// Drops index 0, which is the oldest time when calls come with non-decreasing now.
				Array.Copy(_times, 1, _times, 0, _times.Length - 1);
				_count--;
			}
			_times[_count++] = now;
		}

		/// <summary>Clear history (posture recovered).</summary>
		public void Clear()
		{
			_count = 0;
		}
	}
}
