/*
 * Animates each arm pair from the depot's construction-lane bitmask: a per-arm weight eases toward
 * 1 while that lane's bit is set and back to 0 otherwise, a per-arm phase loops a
 * raise-hold-lower-rest cycle, and the resulting angles are eased onto the transforms each frame.
 */
using UnityEngine;

namespace CargoHelicopter.Heliport {
	// Drives the four lifting arms of a heliport model: Awake/Start find the
	// OH_Arm_L{N}A / OH_Arm_L{N}B transforms once, Update drives localRotation only
	// while the depot's construction lane for that arm is active, and OnDisable
	// restores the rest pose.
	internal sealed class HeliportArmsMb : MonoBehaviour {
		const int   ArmCount     = 4;
		const float MaxSweep     = 15f;   // degrees
		const float CycleSeconds = 3.2f;

		/// <summary>
		/// While this is negative Update does nothing, so the arms stay at rest.
		/// </summary>
		internal int DepotId = -1;

		bool m_bound;

		readonly Transform[] m_a = new Transform[ArmCount];
		readonly Transform[] m_b = new Transform[ArmCount];
		readonly Quaternion[] m_aRest = new Quaternion[ArmCount];
		readonly Quaternion[] m_bRest = new Quaternion[ArmCount];
		readonly Vector3[] m_aAxis = new Vector3[ArmCount];
		readonly Vector3[] m_bAxis = new Vector3[ArmCount];

		// per-arm cycle 0..1: rise, hold with load sway, lower, rest
		readonly float[] m_weight = new float[ArmCount];
		readonly float[] m_cycle = new float[ArmCount];

		void Awake()  { Bind(); }
		void Start()  { Bind(); }

		void Bind() {
			if (m_bound) return;
			m_bound = true;

			// Any Animation on the model is stopped and disabled so it cannot overwrite the
			// rotations Update writes.
			try {
				var a = GetComponent<Animation>();
				if (a == null) a = GetComponentInChildren<Animation>(true);
				if (a != null) { a.playAutomatically = false; a.Stop(); a.enabled = false; }
			} catch { }

			for (int i = 0; i < ArmCount; i++) {
				string n = "OH_Arm_L" + (i + 1);
				m_a[i] = HeliportYard.FindDeep(transform, n + "A");
				m_b[i] = HeliportYard.FindDeep(transform, n + "B");
				// Rest rotation and axis are captured once here, so every later angle is relative
				// to the pose at bind time.
				if (m_a[i] != null) { m_aRest[i] = m_a[i].localRotation; m_aAxis[i] = VerticalLocalAxis(m_a[i]); }
				if (m_b[i] != null) { m_bRest[i] = m_b[i].localRotation; m_bAxis[i] = VerticalLocalAxis(m_b[i]); }
			}
		}

		void Update() {
			if (!m_bound) Bind();                        // self-heal
			if (DepotId < 0 || HeliFlightPatch.s_gamePausedHint) return;
			// The 0.5 s cap limits one frame's advance to about 0.16 of the 3.2 s cycle.
			float dt = Mathf.Min(HeliFlightPatch.ScaledDt(Time.deltaTime), 0.5f);
			if (dt <= 0f) return;

			int mask = HeliportProduction.ConstructionLaneMask(DepotId);
			for (int i = 0; i < ArmCount; i++) {
				// Bit i drives arm i: mask 5 (binary 101) animates the first and third arms.
				bool on = (mask & (1 << i)) != 0;
				// Weight reaches 1 in about 0.56 s at 1.8 per second and drops to 0 in about 0.38
				// s at 2.6 per second.
				m_weight[i] = Mathf.MoveTowards(m_weight[i], on ? 1f : 0f, dt * (on ? 1.8f : 2.6f));
				if (on)      m_cycle[i] = Mathf.Repeat(m_cycle[i] + dt / CycleSeconds, 1f);
				else if (m_weight[i] <= 0.001f) m_cycle[i] = 0f;   // reset phase once retracted

				float c = m_cycle[i];
				float up;
				// Phase bands: 0 to 0.18 rise (about 0.58 s of the cycle), up to 0.76 hold, up to
				// 0.94 lower, then rest.
				if      (c < 0.18f) up = HeliMotion.Smoother01(c / 0.18f);
				else if (c < 0.76f) up = 1f;
				else if (c < 0.94f) up = 1f - HeliMotion.Smoother01((c - 0.76f) / 0.18f);
				else                up = 0f;

				// carry runs 0 to 1 across the hold band, so sin of 6 pi times carry gives three
				// full sway periods.
				float carry = Mathf.Clamp01((c - 0.18f) / 0.58f);
				float loadSway = c >= 0.18f && c < 0.76f ? Mathf.Sin(carry * Mathf.PI * 6f) * 3.2f : 0f;
				float upperSway = c >= 0.18f && c < 0.76f ? Mathf.Sin(carry * Mathf.PI * 6f + 0.8f) * 2.4f : 0f;
				float sweep = m_weight[i] * up * MaxSweep;
				Apply(m_a[i], m_aRest[i], m_aAxis[i],  sweep + m_weight[i] * up * loadSway, dt);
				// B turns opposite to A, and both swing only in proportion to weight times up.
				Apply(m_b[i], m_bRest[i], m_bAxis[i], -sweep - m_weight[i] * up * upperSway, dt);
			}
		}

		// picks the local axis that currently points most nearly up:
		// local up -> Vector3.up, local forward -> Vector3.forward, otherwise Vector3.right.
		static Vector3 VerticalLocalAxis(Transform arm) {
				if (arm == null) return Vector3.forward;

				float vu = Mathf.Abs(Vector3.Dot(arm.up, Vector3.up));
				float vf = Mathf.Abs(Vector3.Dot(arm.forward, Vector3.up));
				float vr = Mathf.Abs(Vector3.Dot(arm.right, Vector3.up));

				if (vu >= vf && vu >= vr) return Vector3.up;
				if (vf >= vr) return Vector3.forward;
				return Vector3.right;
			}

		static void Apply(Transform arm, Quaternion rest, Vector3 axis, float sweep, float dt) {
			if (arm == null) return;
			Quaternion want = rest * Quaternion.AngleAxis(sweep, axis);
			// Eases a fraction 1 - exp(-7 dt) of the way each frame, about 0.11 at 60 fps, so the
			// smoothing rate does not depend on frame rate.
			arm.localRotation = Quaternion.Slerp(arm.localRotation, want, 1f - Mathf.Exp(-7f * dt));
		}

		/// <summary>
		/// Snapping to rest and zeroing weights and phases makes a re-enabled model start from the
		/// rest pose.
		/// </summary>
		void OnDisable() {
			if (!m_bound) return;
			for (int i = 0; i < ArmCount; i++) {
				if (m_a[i] != null) m_a[i].localRotation = m_aRest[i];
				if (m_b[i] != null) m_b[i].localRotation = m_bRest[i];
				m_weight[i] = m_cycle[i] = 0f;
			}
		}
	}
}
