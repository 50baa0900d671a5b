// Stand-in for the game's own types (global namespace), as src/ uses them: world. Not the game: plain state, no simulation.
using System;
using System.Collections.Generic;
using UnityEngine;

public class BiomeSector { }
public class CreatureSpawner { }
public class DungeonDB { }
public class DungeonGenerator { }
public class Heightmap { public enum Biome { } }
public class Location { }
public class RandEventSystem { }
public class RandomEvent { }
public class SpawnSystem { }
public class TerrainComp { }
public class TerrainOp { }
public class WorldGenerator { }
public class ZoneSystem { }
