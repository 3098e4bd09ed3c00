// Stand-in for TextMeshPro (TMPro): skeleton declarations.
namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object { }
    public class TextMeshPro : UnityEngine.MonoBehaviour { }
}
