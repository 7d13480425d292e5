using UnityEngine;

namespace CargoHelicopter {
	// easing curves shared by the heliport's moving parts.
	internal static class HeliMotion {
		// smootherstep 6t^5 - 15t^4 + 10t^3 of t clamped to 0..1: zero slope and curvature at both ends.
		internal static float Smoother01(float t) {
			// t = 0.5 gives 0.5; t = 0.25 gives about 0.104.
			t = Mathf.Clamp01(t);
			return t * t * t * (t * (t * 6f - 15f) + 10f);
		}
	}
}
