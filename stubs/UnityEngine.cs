// Stand-in for the Unity engine: the component life cycle, vectors, the 2D polygon collider, Mathf and Random the plug-in uses.
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // The engine calls a component's private OnDestroy when it is destroyed.
        public static void Destroy(Object obj)
        {
            Invoke(obj, "OnDestroy");
        }

        protected static void Invoke(Object obj, string message)
        {
            MethodInfo method = obj.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            method?.Invoke(obj, null);
        }
    }

    public class MonoBehaviour : Object
    {
    }

    public sealed class GameObject : Object
    {
        // The engine calls a new component's private Awake as it is added.
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T();
            Invoke(component, "Awake");
            return component;
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Bounds
    {
        public Vector2 size;
    }

    public sealed class PolygonCollider2D
    {
        public Vector2[] points { get; set; }

        public Bounds bounds
        {
            get
            {
                Bounds result = new Bounds();
                if (points != null && points.Length > 0)
                    result.size = new Vector2(points.Max(point => point.x) - points.Min(point => point.x), points.Max(point => point.y) - points.Min(point => point.y));
                return result;
            }
        }
    }

    public static class Mathf
    {
        public static int Max(int a, int b)
        {
            return System.Math.Max(a, b);
        }

        public static float Abs(float f)
        {
            return System.Math.Abs(f);
        }
    }

    public static class Random
    {
        public static float value => System.Random.Shared.NextSingle();
    }
}
