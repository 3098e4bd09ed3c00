// Stand-in for the host game's own classes (global namespace): skeleton declarations.
using UnityEngine;
public class Inventory { }
public class ItemDrop : MonoBehaviour { public class ItemData { public class SharedData { } } }
public class Piece : MonoBehaviour { public class Requirement { } }
public class ZDO { }
public class Container : MonoBehaviour { }
public class Player : MonoBehaviour { }
public class ZPackage { }
public class ZNetView : MonoBehaviour { }
public class ZRoutedRpc { }
public class ZNet : MonoBehaviour { }
public class WearNTear : MonoBehaviour { }
public class PieceTable : MonoBehaviour { }
public class ObjectFlicker : MonoBehaviour { }
public class ObjectDB : MonoBehaviour { }
public class Localization { }
public class InventoryGrid : MonoBehaviour { }
public class Terminal : MonoBehaviour { }
public struct Vector2i { }
