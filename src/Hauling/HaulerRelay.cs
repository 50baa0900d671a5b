/*
 * Adds a buildable relay that a player uses to send a Call request, tagged with the relay's own
 * network id, to the hauler network. Two Harmony patches on the player's placement code stop a
 * relay from being built where HaulerMuster.Allowed fails at Nearby range. StartPatches must run
 * before those checks apply, and StopPatches removes them.
 */
using HarmonyLib;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Hauling;

internal sealed class HaulerRelay : MonoBehaviour,Hoverable,Interactable
{
 internal const string PlacementMessage="Build the relay within 200 m of a Haulwright shrine or another relay";
 private static Harmony patches;private ZNetView view;
 private void Awake() => view=GetComponent<ZNetView>();
 public string GetHoverName()=>"Haulwright relay";
 public string GetHoverText()=>Localization.instance.Localize("Haulwright relay\n[<color=yellow><b>$KEY_Use</b></color>] "+"Call the Haulwrights here"+"\n[<color=yellow><b>"+"Equip command wand"+"</b></color>] "+"Show area");
 public float GetHoverOffset()=>1.5f;
 /// <summary>
 /// Refuses held presses, other players' uses, an invalid or missing view, placement ghosts and a
 /// missing network; only then does it request a Call and report success.
 /// </summary>
 public bool Interact(Humanoid user,bool hold,bool alt){if(hold||user!=Player.m_localPlayer||!view||!view.IsValid()||view.m_ghost||!HaulerNetwork.Instance)return false;HaulerNetwork.Instance.Request(new HaulerNetwork.Command
 {
  Action=HaulerNetwork.Action.Call,Subject=view.GetZDO().m_uid
 });return true;}
 public bool UseItem(Humanoid user,ItemDrop.ItemData item)=>false;
 internal static bool Allowed(Vector3 point)=>HaulerMuster.Allowed(point,HaulerRange.Nearby);
 /// <summary>
 /// Unpatching first means a repeated start never stacks a second copy of each patch.
 /// </summary>
 internal static void StartPatches(){StopPatches();patches=new Harmony("com.modmaker.fenvelor.hauler.relay");patches.Patch(AccessTools.Method(typeof(Player),"TryPlacePiece"),prefix:new HarmonyMethod(typeof(HaulerRelay),nameof(Place)));patches.Patch(AccessTools.Method(typeof(Player),"UpdatePlacementGhost"),postfix:new HarmonyMethod(typeof(HaulerRelay),nameof(Ghost)));}
 internal static void StopPatches(){patches?.UnpatchSelf();patches=null;}
 private static bool Place(Player __instance,Piece __0,ref bool __result)
 {
  // Returning true lets the game's own placement run, so pieces that aren't relays pass untouched.
  // A relay passes only when a ghost exists and its position is allowed.
  if(!__0||!__0.GetComponent<HaulerRelay>())return true;GameObject ghost=__instance.m_placementGhost;if(ghost&&Allowed(ghost.transform.position))return true;
  // Reports failure to the caller and skips the original method so nothing gets built.
  __result=false;FarmCommandWand.Say(PlacementMessage);return false;
 }
 /// <summary>
 /// Only a Valid status is downgraded, so a ghost already invalid for another reason keeps that
 /// reason.
 /// </summary>
 private static void Ghost(Player __instance){GameObject ghost=__instance.m_placementGhost;if(!ghost||!ghost.activeSelf||!ghost.GetComponent<HaulerRelay>()||__instance.m_placementStatus!=Player.PlacementStatus.Valid||Allowed(ghost.transform.position))return;__instance.m_placementStatus=Player.PlacementStatus.Invalid;__instance.SetPlacementGhostValid(false);}
}
