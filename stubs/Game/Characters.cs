// Stand-in for the game's own types (global namespace), as src/ uses them: characters. Not the game: plain state, no simulation.
using System;
using System.Collections.Generic;
using UnityEngine;

public class AnimalAI { }
public class BaseAI { }
public class Character { }
public class CharacterDrop { }
public class Destructible { }
public class Growup { }
public class HitData { }
public interface Hoverable { }
public class Humanoid { }
public interface IDestructible { }
public interface IDoodadController { }
public interface Interactable { }
public class Leviathan { }
public class MonsterAI { }
public class Pathfinding { }
public class Player { }
public class Procreation { }
public class Ragdoll { }
public class SEMan { }
public class Skills { }
public class Tameable { }
