using UnityEngine;
using Mafi.Core;

namespace CargoHelicopter {
	// wind: one slowly shifting, gusting world wind that both the flight drift
	// (HeliFlightPatch) and the rotor lean (HeliMotion) read, so the copter visibly
	// crabs & leans into the gusts. derived from game-time only, so it's identical
	// across replays/clients and reads through pause.
	internal static class HeliWeather {
		internal static float Strength;                      // 0 calm..1, for HUD readout
		internal static float Gust;                          // instantaneous gust, -1..1 signed
		internal static bool  IsSquall;                      // active high wind
		internal static Vector3 Dir = Vector3.forward;        // world-space wind direction, XZ

		private static int s_lastFrame = -1;
		internal static void Update(GameTime time) {
			// Runs at most once per frame. While paused, the last values are kept.
			if (Time.frameCount == s_lastFrame || time.IsGamePaused) return;
			s_lastFrame = Time.frameCount;
			float t = time.TotalElapsedSeconds.ToFloat();
			// direction wanders around +Z over a few minutes (two out-of-phase sines, no noise call needed)
			float a = (137f + 55f * Mathf.Sin(t * 0.0031f) + 22f * Mathf.Sin(t * 0.0117f + 1.3f)) * Mathf.Deg2Rad;
			Dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
			// mean wind strength, itself very slow swell (calm spells -> stiff breezes)
			Strength = Mathf.Clamp01(0.4f + 0.3f * Mathf.Sin(t * 0.0083f) + 0.18f * Mathf.Sin(t * 0.0210f + 2.1f));
			// impulsive gust (mostly positive push, occasional brief lull)
			Gust = 0.55f * Mathf.Sin(t * 0.61f) + 0.30f * Mathf.Sin(t * 1.07f + 0.7f) + 0.15f * Mathf.Sin(t * 1.91f + 2.4f);
			IsSquall = Strength > 0.80f;
		}

		// 0..~1.45 environmental push (mean * (1 + 0.45 gust)) used by flight drift.
		internal static float Push { get { return Mathf.Max(0f, Strength + 0.45f * Gust * Strength); } }
	}
}
