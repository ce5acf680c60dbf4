using UnityEngine;

namespace ElreTix
{
    /// <summary>
    /// Sets the arm's local Y from the wheel's absolute local Y, scaled and offset.
    /// </summary>
    public class SuspensionArmVerticalMovement : MonoBehaviour
    {
        public Transform wheelTransform;  // Transform de la rueda delantera
        public float movementFactor = 1.0f; // Factor de multiplicación del movimiento
        public bool invertMovement = false; // Invertir la dirección del movimiento
        public float offsetPosition = 0.0f; // Desplazamiento de la posición

        void Update()
        {
            if (wheelTransform != null)
            {
                float wheelHeight = wheelTransform.localPosition.y; // Cambiar a coordenadas locales
                float yMovement = invertMovement ? -wheelHeight : wheelHeight; // Invertir si está configurado

                float finalPosition = (yMovement * movementFactor) + offsetPosition; // Aplicar el factor de movimiento y offset

                // X and Z are kept, so only vertical travel follows the wheel.
                transform.localPosition = new Vector3(transform.localPosition.x, finalPosition, transform.localPosition.z);
            }
        }
    }
}
