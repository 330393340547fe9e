using UnityEngine;

namespace Berserkir
{
    /// <summary>
    /// Moves a particle outward from its spawn point with exponential deceleration,
    /// shrinking as it slows.
    /// </summary>
    public class ParticleScatterMover : MonoBehaviour
    {
        private Vector3 _direction;
        private float _speed;
        private float _deceleration = 0.75f;

        public void Initialize(Vector3 direction, float speed)
        {
            _direction = direction;
            _speed = speed;
        }

        private void Update()
        {
            transform.position += _direction * _speed * Time.deltaTime;
            // Deceleration is per 1/60 s step, scaled by frame time, so the slowdown does not depend
            // on frame rate: speed falls to about 0.75^60 of its start within one second.
            _speed *= Mathf.Pow(_deceleration, Time.deltaTime * 60f);

            // Shrink as it decelerates
            float scale = Mathf.Max(0.1f, _speed / 25f);
            transform.localScale = Vector3.one * scale;
        }
    }
}
