/*
 * Finds the settings file beside the mod's assembly, reads it into a table of keys and values, and
 * turns each of the two power keys into a whole number of kilowatts through Kw, each key checked
 * on its own.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Mafi;
using Mafi.Core.Mods;

namespace CargoHelicopter {
	// Reads CargoHelicopter.cfg, the plain "key = value" settings file shipped beside the mod assembly.
	// A missing file or key gives the default; a malformed value gives the default and a warning.
	internal static class CargoHelicopterConfig {
		internal const string FileName = "CargoHelicopter.cfg";
		const int DefaultT1PowerKw = 150, DefaultT2PowerKw = 400;

		internal struct Values {
			public int T1PowerKw;
			public int T2PowerKw;
		}

		internal static Values Read(ProtoRegistrator registrator) {
			var settings = new Dictionary<string, string>();
			string path = Path.Combine(Path.GetDirectoryName(typeof(CargoHelicopterConfig).Assembly.Location) ?? "", FileName);
			if (File.Exists(path)) {
				foreach (string raw in File.ReadAllLines(path)) {
					string line = raw.Trim();
					int eq = line.IndexOf('=');
					// Comment lines are skipped, and so are lines with no key before the first
					// '=', such as "=5" or a line with no '=' at all.
					if (line.StartsWith("#") || eq <= 0) continue;
					// The line is split at the first '=', so "T1PowerKw = 2=3" stores "2=3", which
					// then fails to parse; a key that appears twice keeps its last value.
					settings[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
				}
			}
			return new Values {
				T1PowerKw = Kw(settings, "T1PowerKw", DefaultT1PowerKw),
				T2PowerKw = Kw(settings, "T2PowerKw", DefaultT2PowerKw),
			};
		}

		static int Kw(Dictionary<string, string> settings, string key, int fallback) {
			if (!settings.TryGetValue(key, out string text)) return fallback;
			// Negative numbers are treated as malformed, so "-5" gives the default and a warning,
			// while "0" is kept.
			if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int kw) && kw >= 0) return kw;
			Log.Warning("[CargoHelicopter] settings: " + key + " = '" + text + "' is not a whole number of kW - using " + fallback);
			return fallback;
		}
	}
}
