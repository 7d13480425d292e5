using UnityEngine;

namespace CargoHelicopter.Heliport
{
    internal sealed class HeliportAnimMb : MonoBehaviour
    {
        private HeliportAnimPatch.Parts? m_parts;

        internal void Bind(HeliportAnimPatch.Parts parts) => this.m_parts = parts;

        private void Update()
        {
            if (this.m_parts == null)
                return;
            HeliportAnimPatch.ApplyFrame(this.m_parts, this.transform, Time.deltaTime);
        }
    }
}
