using UnityEngine;

namespace ElreTix
{
    public class ChainTextureMovementSmooth : MonoBehaviour
    {
        public Renderer chainRenderer;             // The renderer of the chain
        public float scrollSpeedMultiplier = 0.01f; // Multiplier for scroll speed, adjust as necessary

        public WheelCollider wheelCollider;

        private float totalOffset = 0f;            // Accumulate total offset over time

        void Update()
        {
            if (chainRenderer != null && wheelCollider != null)
            {
                // Calculate the texture offset based on wheel RPM, time, and multiplier
                float offsetSpeed = wheelCollider.rpm * scrollSpeedMultiplier * Time.deltaTime;

                // Accumulate the offset
                totalOffset += offsetSpeed;

                // Prevent texture shift from exceeding the texture size (1.0 will reset)
                if (totalOffset > 1f)
                {
                    // Dropping the whole part leaves the wrapped texture looking the same.
                    // Example: 1.3 becomes 0.3.
                    totalOffset -= Mathf.Floor(totalOffset); // Keeps totalOffset between 0 and 1
                }

                // Apply smooth offset
                chainRenderer.material.SetTextureOffset("_MainTex", new Vector2(totalOffset, 0));
            }
        }
    }
}
