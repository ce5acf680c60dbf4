using UnityEngine;

namespace ElreTix
{
    /// <summary>
    /// Tilts the fender about local X in proportion to the rigidbody's total speed, including
    /// vertical motion.
    /// </summary>
    public class FenderRotation : MonoBehaviour
    {
        public Rigidbody snowmobileRigidbody; // Referencia al Rigidbody de la motoneve
        public float maxRotationAngle = 30f; // Ángulo máximo de rotación del Fender
        public float maxSpeed = 20f; // Velocidad máxima para alcanzar el ángulo de rotación máximo

        private Quaternion initialRotation; // Rotación inicial del Fender

        void Start()
        {
            initialRotation = transform.localRotation;

            if (snowmobileRigidbody == null)
            {
                Debug.LogError("Rigidbody no asignado en el script FenderRotation. Por favor, asigna el Rigidbody en el Inspector.");
            }
        }

        void Update()
        {
            if (snowmobileRigidbody != null)
            {
                // Obtener la velocidad actual de la motoneve
                float speed = snowmobileRigidbody.velocity.magnitude;

                // Calcular el ángulo de rotación basado en la velocidad actual
                float rotationAngle = Mathf.Clamp(speed / maxSpeed * maxRotationAngle, 0f, maxRotationAngle);

                // Aplicar la rotación al Fender en el eje X, manteniendo la rotación inicial
                transform.localRotation = initialRotation * Quaternion.Euler(rotationAngle, 0f, 0f);
            }
        }
    }
}
