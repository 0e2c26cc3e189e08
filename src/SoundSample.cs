/*
 * Limits each of a fixed set of samples to one play per ten-minute wait and cuts each play off
 * after its set length. Play checks the id and the wait through NextAt, ends whatever was playing,
 * writes the play time with Record, starts a new player and arms a timer whose tick calls Stop
 * with a fade and resume. Record and Load share one text file of id=wall,ticks,boot lines, so the
 * wait still holds after a restart. Playing, the player, the timer and the pending after action
 * are shared static state that Stop clears together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Zenvetor
{
	// Plays one sample at a time for a fixed length, then stops it with a fade. Each sample can
	// be played again only after a wait. The last play of each sample is kept on disk with the
	// wall clock, the tick count and the boot id.
	internal static class SoundSample
	{
		public const int LengthMs = 10000;
		private const int FadeMs = 700;
		private const long WaitMs = 600000;
		public static readonly string[] Ids = { "delta", "theta", "beta", "gamma", "drift", "settle", "sway", "pulse" };
		private static BinauralPlayer _player;
		private static System.Windows.Threading.DispatcherTimer _timer;
		private static Action _after;
		public static string Playing { get; private set; }
		public static event Action Changed;

		private static string FilePath { get { return Path.Combine(Store.LocalDir, "samples.txt"); } }

		[DllImport("kernel32.dll")]
		private static extern ulong GetTickCount64();

		private static long WallNow()
		{
			return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
		}

		/// <summary>
		/// Returns -1 when the key or value is missing, is not an int, or cannot be read; -1 turns
		/// off the tick-count check in NextAt.
		/// </summary>
		private static int BootId()
		{
			try
			{
				using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters"))
				{
					object v = k == null ? null : k.GetValue("BootId");
					return v is int ? (int)v : -1;
				}
			}
			catch (Exception) { return -1; }
		}

		// Plays a sample; after runs when the sample ends on its own.
		public static bool Play(string id, Action<BinauralPlayer> start, Action after = null)
		{
			if (Array.IndexOf(Ids, id) < 0) return false;
			if (Playing == id) return true;
			if (NextAt(id) > 0) return false;
			// Any other sample ends at once with no fade, and its after action is dropped because
			// resume is false.
			Stop(0);
			_after = after;
			// The play is recorded before the player starts, so the wait begins even when start
			// throws.
			Record(id);
			try
			{
				_player = new BinauralPlayer();
				start(_player);
			}
			catch (Exception)
			{
				_player = null;
				_after = null;
				return false;
			}
			Playing = id;
			// Fires at 9300 ms, so the 700 ms fade ends near the 10000 ms length.
			_timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(LengthMs - 700) };
			_timer.Tick += delegate { Stop(FadeMs, true); };
			_timer.Start();
			if (Changed != null) Changed();
			return true;
		}

		// Ends the sample; safe to call when nothing plays. With resume, the pending after action runs.
		public static void Stop(int fadeMs, bool resume = false)
		{
			if (_timer != null) { _timer.Stop(); _timer = null; }
			bool was = Playing != null;
			// Taken and cleared before the player stops, so a pending action runs at most once.
			Action after = _after;
			_after = null;
			if (_player != null)
			{
				try { _player.Stop(fadeMs); }
				catch (Exception) { }
				_player = null;
			}
			Playing = null;
			if (was && Changed != null) Changed();
			if (was && resume && after != null)
				try { after(); }
				catch (Exception) { }
		}

		// When the sample may be played again, as epoch ms; 0 when it may be played now.
		public static long NextAt(string id)
		{
			long[] r;
			if (!Load().TryGetValue(id, out r)) return 0;
			long wall = WallNow();
			// Example: recorded at wall 1,000,000 and now 1,300,000 leaves 300,000 ms. If the boot
			// id matches and the ticks went from 50,000 to 200,000, the tick wait is 450,000, and
			// the larger one is used, so moving the wall clock forward does not shorten the wait
			// within one boot.
			long wall_wait = r[0] + WaitMs - wall;
			long up = (long)GetTickCount64();
			int boot = BootId();
			if (boot >= 0 && boot == (int)r[2] && up >= r[1])
				wall_wait = Math.Max(wall_wait, r[1] + WaitMs - up);
			return wall_wait > 0 ? wall + wall_wait : 0;
		}

		public static Dictionary<string, object> Times()
		{
			Dictionary<string, object> d = new Dictionary<string, object>();
			// Values are boxed longs, 0 for samples that may play now.
			foreach (string id in Ids) d[id] = NextAt(id);
			return d;
		}

		private static void Record(string id)
		{
			Dictionary<string, long[]> d = Load();
			d[id] = new[] { WallNow(), (long)GetTickCount64(), (long)BootId() };
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
				List<string> lines = new List<string>();
				// The whole map is written again on every play, and write errors are swallowed.
				foreach (KeyValuePair<string, long[]> kv in d) lines.Add(kv.Key + "=" + kv.Value[0] + "," + kv.Value[1] + "," + kv.Value[2]);
				File.WriteAllLines(FilePath, lines);
			}
			catch (Exception) { }
		}

		private static Dictionary<string, long[]> Load()
		{
			Dictionary<string, long[]> d = new Dictionary<string, long[]>();
			try
			{
				if (!File.Exists(FilePath)) return d;
				foreach (string line in File.ReadAllLines(FilePath))
				{
					int i = line.IndexOf('=');
					// Lines with no '=' or an empty id are skipped, as are values that are not
					// three longs; a later line for the same id replaces an earlier one.
					if (i <= 0) continue;
					string[] v = line.Substring(i + 1).Split(',');
					long wall, up, boot;
					if (v.Length == 3 && long.TryParse(v[0], out wall) && long.TryParse(v[1], out up) && long.TryParse(v[2], out boot)) d[line.Substring(0, i)] = new[] { wall, up, boot };
				}
			}
			catch (Exception) { }
			return d;
		}
	}
}
