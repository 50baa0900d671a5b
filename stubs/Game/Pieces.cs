// Stand-in for the game's own types (global namespace), as src/ uses them: pieces. Not the game: plain state, no simulation.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CookingStation { }
public class CraftingStation { }
public class Incinerator { }
public class MapTable { }
public class Pickable { }
public class Piece { }
public class PieceTable { }
public class Plant { }
public class Smelter { }
public class Switch { }
public class WearNTear { }
