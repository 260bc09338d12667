// Stand-in for Unity's engine: only the base classes the plugin derives from and checks for.
namespace UnityEngine
{
    public class Object
    {
    }

    public class MonoBehaviour : Object
    {
    }
}
