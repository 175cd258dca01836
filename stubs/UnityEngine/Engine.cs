// Stand-in for the engine's services (Unity can't be had here): camera, physics, input, time, the
// mouse cursor, rendering settings, application paths, PlayerPrefs, JSON and the console. There is
// no screen: the mouse position is the world point under the pointer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace UnityEngine
{
    public class Camera : MonoBehaviour
    {
        /// <summary>
        /// The first active camera in the scene.
        /// </summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault();

        /// <summary>
        /// The ray from the camera through <paramref name="position"/>, a point in the world.
        /// </summary>
        public Ray ScreenPointToRay(Vector3 position)
        {
            return new Ray(transform.position, position - transform.position);
        }
    }

    public class SphereCollider : Component
    {
        public float radius = 0.5f;
    }

    public struct RaycastHit
    {
        public Transform transform;
    }

    public static class Physics
    {
        /// <summary>
        /// Hits the nearest active sphere collider in front of the ray's origin within maxDistance.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = new RaycastHit();
            float nearest = maxDistance;
            foreach (var collider in Object.FindObjectsOfType<SphereCollider>())
            {
                var toCentre = collider.transform.position - ray.origin;
                float along = Vector3.Dot(toCentre, ray.direction);
                float squareOff = Vector3.Dot(toCentre, toCentre) - along * along;
                float halfChord = MathF.Sqrt(collider.radius * collider.radius - squareOff);
                float distance = along - halfChord;
                if (distance >= 0 && distance <= nearest)
                {
                    nearest = distance;
                    hitInfo.transform = collider.transform;
                }
            }
            return hitInfo.transform != null;
        }
    }

    public enum KeyCode
    {
        A,
        D,
        E,
        Q,
        S,
        W,
    }

    public static class Input
    {
        /// <summary>
        /// The keys held down, set by the start.
        /// </summary>
        public static readonly HashSet<KeyCode> keysHeld = new HashSet<KeyCode>();

        /// <summary>
        /// Whether the left button went down this frame, set by the start.
        /// </summary>
        public static bool leftButtonDown;

        public static Vector3 mousePosition { get; set; }

        public static bool GetKey(KeyCode key)
        {
            return keysHeld.Contains(key);
        }

        public static bool GetMouseButtonDown(int button)
        {
            return button == 0 && leftButtonDown;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; set; }
    }

    public enum CursorMode
    {
        Auto,
    }

    public static class Cursor
    {
        /// <summary>
        /// The image the mouse cursor shows now.
        /// </summary>
        public static Texture2D current { get; private set; }

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
            current = texture;
        }
    }

    public class Texture2D : Object
    {
    }

    public class Material : Object
    {
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
    }

    public static class Application
    {
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>
        /// A folder in the user's config folder, so XDG_CONFIG_HOME moves it.
        /// </summary>
        public static string persistentDataPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "unity3d", "NMSMapping");
    }

    /// <summary>
    /// Keys kept in one file under Application.persistentDataPath, written on each SetString.
    /// </summary>
    public static class PlayerPrefs
    {
        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        private static Dictionary<string, string> Read()
        {
            return File.Exists(FilePath)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath))
                : new Dictionary<string, string>();
        }

        public static void SetString(string key, string value)
        {
            var prefs = Read();
            prefs[key] = value;
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(prefs));
        }

        public static string GetString(string key)
        {
            return Read().TryGetValue(key, out var value) ? value : "";
        }

        public static bool HasKey(string key)
        {
            return Read().ContainsKey(key);
        }
    }

    public static class JsonUtility
    {
        public static string ToJson(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        public static T FromJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.Error.WriteLine(message);
        }
    }
}
