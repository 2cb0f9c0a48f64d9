// Stand-in for the engine assembly (not the engine): the base types that base type validation
// looks for, the two rule attributes, and one API for each rule kind the collector makes.
using System;

namespace UnityEngine
{
    public class Object
    {
    }

    public class MonoBehaviour : Object
    {
    }

    public class ScriptableObject : Object
    {
    }

    /// <summary>
    /// The namespace a type was in before it moved to its current one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate)]
    public class PreviousNamespaceAttribute : Attribute
    {
        public PreviousNamespaceAttribute(string previousNamespace)
        {
        }
    }

    /// <summary>
    /// The type or member spec that replaces the annotated API.
    /// </summary>
    public class ReplacedByAttribute : Attribute
    {
        public ReplacedByAttribute(string replacement)
        {
        }
    }

    [ReplacedBy("UnityEngine.Color")]
    public class Colour
    {
    }

    public class Color
    {
    }

    public class Camera : Object
    {
        [ReplacedBy("fieldOfView")]
        public float fov { get; set; }

        public float fieldOfView { get; set; }
    }

    public class Application
    {
        [ReplacedBy("UnityEngine.SceneManagement.SceneManager::LoadScene")]
        public static void LoadLevel(string name)
        {
        }

        [ReplacedBy("logMessageReceived")]
        public static event Action<string> logMessage;

        public static event Action<string> logMessageReceived;
    }

    public class Screen
    {
        [ReplacedBy("SetResolution(System.Int32,System.Int32)")]
        public static void SetResolution(int width, int height, bool fullscreen)
        {
        }

        public static void SetResolution(int width, int height)
        {
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public class SceneManager
    {
        public static void LoadScene(string name)
        {
        }
    }
}

namespace UnityEngine.Audio
{
    [PreviousNamespace("UnityEngine.Experimental.Audio")]
    public class AudioClipPlayable
    {
    }
}
