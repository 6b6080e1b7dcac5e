// Stand-in for the Innovation tutorial engine's Camera and FPSCamera (outside code that can't be
// had): the view state the game sets every frame and reads back.
using Microsoft.Xna.Framework;

namespace Innovation
{
    public class Camera
    {
        public Vector3 Position { get; set; }
        public Vector3 Target { get; set; }
        public Matrix View { get; set; }
        public Matrix Projection { get; set; }
    }

    public class FPSCamera : Camera
    {
        /// <summary>Chase offset the game eases toward the buggy's back.</summary>
        public Vector3 cpv;
        public Matrix Rotation { get; set; }
        public Vector3 cameraRotatedUpVector { get; set; }
        public Vector3 cameraRotatedTarget { get; set; }
        public Vector3 cameraOriginalTarget { get { return Vector3.Forward; } }
        public Vector3 cameraOriginalUpVector { get { return Vector3.Up; } }

        public FPSCamera()
        {
            Rotation = Matrix.Identity;
            View = Matrix.Identity;
            Projection = Matrix.Identity;
        }
    }
}
