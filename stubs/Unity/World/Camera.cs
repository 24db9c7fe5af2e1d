// Stand-in for UnityEngine (Unity engine): Camera (projection from its place, rotation and field of view; renders nothing),
// CameraClearFlags, Graphics, GL, ScreenCapture, SystemInfo.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        /// <summary>
        /// Fixed at 5 here, so orthographic projections always use a half-height of 5; in Unity
        /// orthographicSize is a public, settable property that only starts at 5.
        /// </summary>
        private const float orthographicSize = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public bool useOcclusionCulling { get; set; } = true;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderTexture targetTexture { get; set; }

        private int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        private int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        private float aspect => pixelHeight > 0 ? pixelWidth / (float)pixelHeight : 1f;

        private static IEnumerable<Camera> Live()
        {
            foreach (GameObject go in Engine.LiveObjects())
                foreach (Component c in go.components)
                    if (c is Camera cam && cam.isActiveAndEnabled) yield return cam;
        }

        // the first enabled camera tagged MainCamera
        public static Camera main
        {
            get
            {
                foreach (Camera c in Live()) if (c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public static int allCamerasCount
        {
            get
            {
                int n = 0;
                foreach (Camera c in Live()) n++;
                return n;
            }
        }

        public static int GetAllCameras(Camera[] cameras)
        {
            int n = 0;
            foreach (Camera c in Live())
            {
                if (n >= cameras.Length) break;
                cameras[n++] = c;
            }
            return n;
        }

        // x, y from 0 to 1 across the view, z the distance in front of the camera
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            if (orthographic)
                return new Vector3(l.x / (2f * orthographicSize * aspect) + 0.5f, l.y / (2f * orthographicSize) + 0.5f, l.z);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Math.Abs(l.z) < 1e-6f ? 1e-6f : l.z;
            return new Vector3(l.x / (z * tan * aspect) * 0.5f + 0.5f, l.y / (z * tan) * 0.5f + 0.5f, l.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float vx = position.x / Math.Max(1, pixelWidth) - 0.5f, vy = position.y / Math.Max(1, pixelHeight) - 0.5f;
            Vector3 l;
            if (orthographic) l = new Vector3(vx * 2f * orthographicSize * aspect, vy * 2f * orthographicSize, position.z);
            else
            {
                float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                l = new Vector3(vx * 2f * position.z * tan * aspect, vy * 2f * position.z * tan, position.z);
            }
            return transform.position + transform.rotation * l;
        }

        // Draws the view into targetTexture: nothing is drawn here.
        public void Render()
        {
        }
    }

    // Copies between textures on the graphics card: there is none, so nothing is copied.
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
        }

        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
        }

        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
        }
    }

    // Immediate-mode drawing: nothing is drawn.
    public static class GL
    {
        public const int QUADS = 7;

        public static void PushMatrix()
        {
        }

        public static void PopMatrix()
        {
        }

        public static void LoadOrtho()
        {
        }

        public static void Begin(int mode)
        {
        }

        public static void End()
        {
        }

        public static void Color(Color c)
        {
        }

        public static void TexCoord2(float x, float y)
        {
        }

        public static void Vertex3(float x, float y, float z)
        {
        }
    }

    public static class ScreenCapture
    {
        // There is no screen to copy.
        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture)
        {
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always false in this stub; in Unity it depends on the graphics API, being true for
        /// Direct3D and Metal and false for OpenGL.
        /// </summary>
        public static bool graphicsUVStartsAtTop => false;
    }
}
