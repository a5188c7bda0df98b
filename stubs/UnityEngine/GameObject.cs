// Stand-in for the Unity engine's GameObject: only a place to add a MonoBehaviour to.
namespace UnityEngine
{
	public class GameObject
	{
		public GameObject(string name)
		{
		}

		public T AddComponent<T>() where T : MonoBehaviour, new()
		{
			return new T();
		}
	}
}
