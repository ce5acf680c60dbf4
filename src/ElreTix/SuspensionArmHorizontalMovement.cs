using UnityEngine;

namespace ElreTix
{
    /// <summary>
    /// Sets the arm's local X from the wheel's local Y, scaled and offset. Y and Z are left as they
    /// are.
    /// </summary>
    public class SuspensionArmHorizontalMovement : MonoBehaviour
    {
        public Transform wheelTransform;  // Transform de la rueda delantera
        public float movementFactor = 1.0f; // Factor de multiplicación del desplazamiento
        public bool invertMovement = false; // Invertir la dirección del desplazamiento
        public float offsetPosition = 0.0f; // Desplazamiento de la posición en X del brazo de la suspensión

        void Update()
        {
            if (wheelTransform != null)
            {
                // This is the absolute local height, not the change from a start value, so a wheel
                // resting at a nonzero Y already shifts the arm.
                float wheelHeight = wheelTransform.localPosition.y; // Desplazamiento local de la rueda en el eje Y
                float xMovement = invertMovement ? -wheelHeight : wheelHeight; // Invertir si está configurado

                float finalPosition = (xMovement * movementFactor) + offsetPosition; // Aplicar el factor de movimiento y offset

                // Actualizar la posición local del brazo de la suspensión en el eje X
                transform.localPosition = new Vector3(finalPosition, transform.localPosition.y, transform.localPosition.z);
            }
        }
    }

}
