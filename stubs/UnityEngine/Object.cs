// Stand-in for the engine's UnityEngine.Object (the engine can't be had here). It keeps the
// engine's null rule: a destroyed object compares equal to null with == and !=. Destroy acts at
// once here, as DestroyImmediate does.

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661 // Equals and GetHashCode stay by reference, as in List lookups
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; } = "";

        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a.destroyed;
            bool bGone = b is null || b.destroyed;
            if (aGone || bGone)
            {
                return aGone && bGone;
            }

            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static void Destroy(Object obj)
        {
            DestroyImmediate(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj != null)
            {
                obj.Release();
            }
        }

        internal virtual void Release()
        {
            this.destroyed = true;
        }

        /// <summary>
        /// Copies a game object with everything below it, then calls Awake in the copy's
        /// components. Only game objects are copied here.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject copy = ((GameObject)(Object)original).Copy();
            foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                behaviour.Wake();
            }

            return (T)(Object)copy;
        }
    }
}
