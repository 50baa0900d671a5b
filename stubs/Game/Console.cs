// Stand-in for the game's own types (global namespace), as src/ uses them: console. Not the game: plain state, no simulation.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Terminal { }
