// Stand-in for Jotunn: RenderManager, which renders a prefab into an icon; here the icon is a blank sprite of the requested size.
using BepInEx;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class RenderManager
    {
        private static RenderManager instance;
        public static RenderManager Instance => instance ??= new RenderManager();

        /// <summary>The rotation the game's own item icons are drawn from.</summary>
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        public partial class RenderRequest
        {
            public GameObject Target { get; }
            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;
            public Quaternion Rotation { get; set; } = Quaternion.identity;
            public bool UseCache { get; set; }
            public BepInPlugin TargetPlugin { get; set; }
            public RenderRequest(GameObject target) { Target = target; }
        }

        /// <summary>A blank sprite (new texture of Width x Height) named after the target; nothing is drawn.</summary>
        public Sprite Render(RenderRequest request)
        {
            if (request == null || !request.Target) return null;
            var texture = new Texture2D(request.Width, request.Height, TextureFormat.RGBA32, false);
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, request.Width, request.Height), new Vector2(0.5f, 0.5f));
            sprite.name = request.Target.name;
            return sprite;
        }
    }
}
