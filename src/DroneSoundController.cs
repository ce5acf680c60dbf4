using UnityEngine;

/// <summary>
/// Pitch tracks the speed of an assigned external Rigidbody rather than one on this object.
/// </summary>
[RequireComponent(typeof(AudioSource))]
public class DroneSoundController : MonoBehaviour
{
    public Rigidbody externalRigidbody; // Rigidbody del objeto que se mueve
    public AudioClip idleSound;         // Sonido cuando está quieto
    public float maxPitch = 2f;         // Pitch máximo
    public float minPitch = 0.8f;       // Pitch mínimo

    private AudioSource audioSource;

    void Start()
    {
        // Without a Rigidbody the component disables itself so Update never runs with a null
        // reference.
        if (externalRigidbody == null)
        {
            Debug.LogError("No se ha asignado el Rigidbody externo.");
            enabled = false;
            return;
        }

        audioSource = GetComponent<AudioSource>();

        if (idleSound != null)
        {
            audioSource.clip = idleSound;
            audioSource.loop = true;
            audioSource.Play();
        }
    }

    void Update()
    {
        // Calcular la velocidad del Rigidbody externo
        float speed = externalRigidbody.velocity.magnitude;

        // Ajustar el pitch en proporción a la velocidad
        audioSource.pitch = Mathf.Lerp(minPitch, maxPitch, speed / 10f);
    }
}
