// Stand-in for the game's own types (global namespace), as src/ uses them: gui. Not the game: plain state, no simulation.
using System;
using System.Collections.Generic;
using UnityEngine;

public class BuildUi { }
public class EnemyHud { }
public class GameCamera { }
public class HoverText { }
public interface IPieceList { }
public class InventoryGrid { }
public class InventoryGui { }
public class KeyHints { }
public class MessageHud { }
public class Minimap { }
public class TabHandler { }
public interface TextReceiver { }
public class UITooltip { }
