/*
 * Runs every rendered frame and passes the bound heliport part state and the frame's delta time to
 * HeliportAnimPatch.ApplyFrame.
 */
using UnityEngine;

namespace CargoHelicopter.Heliport
{
    internal sealed class HeliportAnimMb : MonoBehaviour
    {
        private HeliportAnimPatch.Parts? m_parts;

        internal void Bind(HeliportAnimPatch.Parts parts) => m_parts = parts;

        private void Update()
        {
            if (m_parts == null)
                return;
            HeliportAnimPatch.ApplyFrame(m_parts, transform, Time.deltaTime);
        }
    }
}
