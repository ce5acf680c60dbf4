using UnityEngine;

namespace ElreTix
{
    /// <summary>
    /// Loops the engine sound and maps the average wheel surface speed to pitch and volume.
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    public class Sound_Control : MonoBehaviour
    {
        public WheelCollider Left_Wheel_Collider;
        public WheelCollider Right_Wheel_Collider;

        public float Min_Engine_Pitch = 1.0f;
        public float Max_Engine_Pitch = 2.0f;
        public float Min_Engine_Volume = 0.5f;
        public float Max_Engine_Volume = 1.0f;

        private AudioSource thisAudioSource;

        void Start()
        {
            thisAudioSource = GetComponent<AudioSource>();

            thisAudioSource.playOnAwake = false;
            thisAudioSource.loop = true;
            thisAudioSource.volume = Min_Engine_Volume;
            thisAudioSource.pitch = Min_Engine_Pitch;

            if (Left_Wheel_Collider == null || Right_Wheel_Collider == null)
            {
                Debug.LogWarning("Los 'WheelColliders' no están asignados. El sonido del motor no funcionará.");
                this.enabled = false;
            }
            else thisAudioSource.Play();
        }

        void Update()
        {
            if (Left_Wheel_Collider && Right_Wheel_Collider)
            {
                // Calcular la velocidad lineal basada en la velocidad angular de cada rueda
                float leftLinearVelocity = Left_Wheel_Collider.rpm * Mathf.PI / 30 * Left_Wheel_Collider.radius;
                float rightLinearVelocity = Right_Wheel_Collider.rpm * Mathf.PI / 30 * Right_Wheel_Collider.radius;

                // Promedio de las velocidades lineales de ambas ruedas
                float averageLinearVelocity = Mathf.Abs((leftLinearVelocity + rightLinearVelocity) / 2);

                // Asumiendo que la velocidad máxima esperada es 1 para la normalización
                float normalizedSpeed = Mathf.Clamp01(averageLinearVelocity);

                // Calcular pitch y volumen basándose en la velocidad media de las ruedas
                thisAudioSource.pitch = Mathf.Lerp(Min_Engine_Pitch, Max_Engine_Pitch, normalizedSpeed);
                thisAudioSource.volume = Mathf.Lerp(Min_Engine_Volume, Max_Engine_Volume, normalizedSpeed);
            }
        }
    }
}
