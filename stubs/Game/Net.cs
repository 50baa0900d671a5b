// Stand-in for the game's own types (global namespace), as src/ uses them: net. Not the game: plain state, no simulation.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct Vector2i { }
public struct Vector2s { }
public class ZDO { }
public struct ZDOID { }
public class ZDOMan { }
public class ZDOVars { }
public class ZNet { }
public class ZNetPeer { }
public class ZNetScene { }
public class ZNetView { }
public class ZPackage { }
public class ZRpc { }
