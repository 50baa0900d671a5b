// Stand-in for the game's own types (global namespace), as src/ uses them: items. Not the game: plain state, no simulation.
using System;
using System.Collections.Generic;
using UnityEngine;

public class AnimationEffect { }
public class Container { }
public class DropTable { }
public class EffectList { }
public class FootStep { }
public class ImpactEffect { }
public class Inventory { }
public class ItemDrop { public class ItemData { } }
public class LevelEffects { }
public class MeleeWeaponTrail { }
public class ObjectDB { }
public class PickableItem { }
public class Projectile { }
public class Recipe { }
public class WeaponLoadState { }
public class ZSFX { }
