/*
 * Spins its GameObject continuously around one local axis at RotationSpeed degrees per second.
 * When the object is a UI element, the rotation is applied through its RectTransform instead.
 */
using UnityEngine;

namespace Rallevio.Utils
{
    [AddComponentMenu("Rallevio/Utils/RotateObject")]
    public class RotateObject : MonoBehaviour
    {
        public float RotationSpeed = 1;

        public enum ChosenAxis
        {
            x,
            y,
            z
        };

        public ChosenAxis MyAxis = ChosenAxis.y;
        public bool IsUIElement = false;
        private Vector3 _objectEulerAngle = Vector3.zero;

        // Use this for initialization
        void Start()
        {
        }

        // Update is called once per frame
        void Update()
        {
            if (MyAxis == ChosenAxis.y)
            {
                // Each frame sets only the chosen axis to speed times frame time, so a speed of 90
                // at 60 frames per second turns the object 1.5 degrees per frame.
                _objectEulerAngle.y = Time.deltaTime * RotationSpeed;
            }
            else if (MyAxis == ChosenAxis.x)
            {
                _objectEulerAngle.x = Time.deltaTime * RotationSpeed;
            }
            else if (MyAxis == ChosenAxis.z)
            {
                _objectEulerAngle.z = Time.deltaTime * RotationSpeed;
            }

            if (IsUIElement == false)
                transform.Rotate(_objectEulerAngle);
            else
                GetComponent<RectTransform>().Rotate(_objectEulerAngle);
        }
    }
}
