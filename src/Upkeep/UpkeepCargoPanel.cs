/*
 * Shows a worker's cargo as a grid inside the open inventory screen and turns drags, moves and
 * splits between it and the player's grid into networked put and take commands. The grid is a
 * local projection rebuilt from the worker's saved state whenever its revision changes, and it is
 * never edited in place. Harmony prefixes on item selection, container refresh and dropping send
 * input to the panel while it is open. Each submitted command sets a pending request that blocks
 * further input until Update sees the matching receipt or Completed reports a failure.
 */
using HarmonyLib;
using Jotunn.Managers;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using Fenvelor.General;
using Fenvelor.Serpents;
using Fenvelor.Mining;
using Fenvelor.Fishing;
using Fenvelor.Foraging;
using Fenvelor.Guarding;
using Fenvelor.Building;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Fenvelor.Upkeep
{
    internal sealed class UpkeepCargoPanel : MonoBehaviour
    {
        private static UpkeepCargoPanel active; private static Harmony patches;
        /// <summary>
        /// session ties the lease to this opening, and pending holds the request awaiting an
        /// answer. revision starts at -1 so the first saved state read always rebuilds the
        /// projection. next and nextLease are unscaled-time deadlines.
        /// </summary>
        private UpkeepSpirit worker;private InventoryGrid grid;private Inventory projection;private Guid session,pending;private bool leased,craftingVisible,infoVisible;private float next,nextLease;private long revision=-1;private Text title,status;private Button recover;
        internal static UpkeepSpirit SelectedSpirit => active ? active.worker : null;
        internal static void StartPatches()
        {
            patches = new Harmony("com.calnotro.fenvelor.upkeep.cargo");
            patches.Patch(AccessTools.Method(typeof(InventoryGui), "OnSelectedItem"), prefix:new HarmonyMethod(typeof(UpkeepCargoPanel), nameof(SelectPrefix)));
            patches.Patch(AccessTools.Method(typeof(InventoryGui), "UpdateContainer"), prefix:new HarmonyMethod(typeof(UpkeepCargoPanel), nameof(ContainerPrefix)));
            // DropItem overloads are matched by name and bool return, so every such overload
            // declared on Humanoid gets the prefix.
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(Humanoid)).Where(m => m.Name == "DropItem" && m.ReturnType == typeof(bool))) patches.Patch(method, prefix:new HarmonyMethod(typeof(UpkeepCargoPanel), nameof(PreventDrop)));
        }
        /// <summary>
        /// Destroying the open panel runs its OnDestroy, which releases the lease and restores the
        /// hidden panes, before the patches are removed.
        /// </summary>
        internal static void StopPatches() { if(active) Object.DestroyImmediate(active.gameObject); patches?.UnpatchSelf(); patches = null; }
        internal static void Close() { if(active) Object.DestroyImmediate(active.gameObject); }
        internal static void Open(UpkeepSpirit spirit)
        {
            if (!spirit || !InventoryGui.instance || GUIManager.IsHeadless() || !GUIManager.CustomGUIFront) return;
            // Every other cargo panel is closed first so only one worker's cargo is on screen.
            FarmInventoryPanel.Close(); HaulerCargoPanel.Close(); GeneralCargoPanel.Close(); SerpentCargoPanel.Close(); MiningCargoPanel.Close(); FishingCargoPanel.Close(); ForageCargoPanel.Close(); GuardCargoPanel.Close(); BuilderCargoPanel.Close();
            if (active) Object.DestroyImmediate(active.gameObject);
            InventoryGui gui=InventoryGui.instance; gui.Show(null);
            GameObject root=FarmUI.Instance.CreateWoodpanel(FarmInventoryPanel.CargoParent(), new Vector2(.5f,.5f), new Vector2(.5f,.5f), new Vector2(270,90), 470, 410, false); root.name="Upkeep cargo";
            // Crafting and info visibility are saved before they are hidden, so OnDestroy can put
            // them back.
            active=root.AddComponent<UpkeepCargoPanel>(); active.worker=spirit; active.session=Guid.NewGuid(); active.craftingVisible=gui.m_crafting.gameObject.activeSelf; active.infoVisible=gui.m_info.gameObject.activeSelf;
            gui.m_crafting.gameObject.SetActive(false); gui.m_info.gameObject.SetActive(false); active.Build(gui.m_playerGrid); if(UpkeepNetwork.Instance) UpkeepNetwork.Instance.Completed+=active.Completed;
        }
        private void Build(InventoryGrid template)
        {
            title=HaulerUI.Label(transform,"Hallmender cargo",0,165,420,38,27);
            grid=FarmInventoryPanel.CreateGrid(template,transform); ((RectTransform)grid.transform).anchoredPosition=new Vector2(0,128);
            // Right-click is treated as a split, and releasing over the panel during a drag is
            // treated as a plain select, so both go through Selected.
            grid.m_onSelected=Selected; grid.m_onRightClick=(_,i,p)=>Selected(_,i,p,InventoryGrid.Modifier.Split); grid.m_onReleased=(_,i,p)=>{if(_&&InventoryGui.instance.m_dragItem!=null)Selected(_,i,p,InventoryGrid.Modifier.Select);};
            projection=new Inventory("Upkeep cargo",null,5,1);
            recover=HaulerUI.Button(transform,"Take back kept items",0,-99,400,()=>Recover(),30f); recover.gameObject.SetActive(false);
            status=HaulerUI.Label(transform,"Opening cargo...",0,-153,420,62,16);
            CargoWindow.Fit(transform,title,grid,recover,status,1,Top);
        }
        private const float Top=295;
        private static bool ContainerPrefix(InventoryGui __instance)
        {
            // Opening a real container closes the panel and lets the game continue. Otherwise the
            // game's container pane is hidden and its update is skipped.
            if(!active)return true; if(__instance.m_currentContainer){Object.DestroyImmediate(active.gameObject);return true;} __instance.m_container.gameObject.SetActive(false);return false;
        }
        private static bool PreventDrop(object[] __args,ref bool __result)
        {
            // Any drop whose arguments include the projection is refused: it reports false, ends
            // the drag and skips the game's drop.
            if(!active||!__args.Any(a=>a==active.projection))return true;__result=false;active.CancelDrag();return false;
        }
        /// <summary>
        /// Only the player grid and the panel grid are handled. A player-grid click that is not a
        /// Move and is not finishing a drag from the projection runs normally, unless a request is
        /// pending. Every other click goes to Selected, and the game's handler is skipped.
        /// </summary>
        private static bool SelectPrefix(InventoryGrid __0,ItemDrop.ItemData __1,Vector2i __2,InventoryGrid.Modifier __3) { if(!active)return true; InventoryGui gui=InventoryGui.instance; if(__0!=gui.m_playerGrid&&__0!=active.grid)return true; if(__0!=active.grid&&gui.m_dragInventory!=active.projection&&__3!=InventoryGrid.Modifier.Move)return active.pending==Guid.Empty; active.Selected(__0,__1,__2,__3); return false; }
        private void Selected(InventoryGrid from,ItemDrop.ItemData item,Vector2i position,InventoryGrid.Modifier modifier)
        {
            // Needs a live lease and no pending request, so a second move can't be sent before the
            // first one resolves.
            if(!leased||pending!=Guid.Empty)return; InventoryGui gui=InventoryGui.instance;
            if(modifier==InventoryGrid.Modifier.Drop){CancelDrag();return;}
            // A drag from the player's inventory onto the panel is a put, and a drag from the
            // projection onto the player grid is a take. Any other pairing is abandoned.
            if(gui.m_dragItem!=null){if(gui.m_dragInventory==Player.m_localPlayer.GetInventory()&&from==grid)Transfer(true,gui.m_dragItem,gui.m_dragAmount);else if(gui.m_dragInventory==projection&&from==gui.m_playerGrid)Transfer(false,gui.m_dragItem,gui.m_dragAmount);else CancelDrag();return;}
            // Without a drag, Move sends the whole stack toward the other grid, Split opens the
            // dialog for stacks over one, and anything else picks up the full stack.
            if(item==null)return; if(modifier==InventoryGrid.Modifier.Move)Transfer(from==gui.m_playerGrid,item,item.m_stack); else if(modifier==InventoryGrid.Modifier.Split&&item.m_stack>1)gui.ShowSplitDialog(item,from.GetInventory()); else gui.SetupDragItem(item,from.GetInventory(),item.m_stack);
        }
        private void Transfer(bool put,ItemDrop.ItemData item,int amount)
        {
            // A take must name an item in the projection, and its position is sent offset by 5, so
            // the first cargo item is 5, while Recover sends 0. A put item is not in the
            // projection, so IndexOf gives -1 and the sent index is 4.
            int index=projection.GetAllItems().IndexOf(item); if(!put&&index<0){CancelDrag();return;} Submit(put?UpkeepNetwork.Action.Put:UpkeepNetwork.Action.Take,index+5,amount,put?item:null);
        }
        private void Recover() => Submit(UpkeepNetwork.Action.Take,0,int.MaxValue,null);
        private void Submit(UpkeepNetwork.Action action,int index,int amount,ItemDrop.ItemData item)
        {
            // The command carries the revision the player saw. If the saved state has moved on or
            // is mid-transaction, the action is dropped.
            if(!leased||pending!=Guid.Empty||amount<=0)return; ZDO m=UpkeepRecord.For(worker); UpkeepState s=UpkeepRecord.Read(m); if(s==null||s.Revision!=revision||s.Pending){CancelDrag();Say("Inventory changed. Select the stack again.");return;}
            var c=Command(action,s,m); c.Index=index;c.Amount=amount;if(item!=null){c.X=item.m_gridPos.x;c.Y=item.m_gridPos.y;c.Data=FarmWorkerInventory.Signature(item);}
            // Prepare simulates the move, and a null result means it would not fit, so nothing is
            // sent. pending is set before sending and cleared again if sending fails.
            var after=UpkeepInventory.Prepare(s,Player.m_localPlayer.GetInventory(),c); if(after==null){Say("No room. Split the stack or free a slot.");return;} pending=c.Request;status.text="Finishing a move...";if(!UpkeepNetwork.Instance||!UpkeepNetwork.Instance.Request(c)){pending=Guid.Empty;Say("No connection. Nothing was moved.");}
        }
        private UpkeepNetwork.Command Command(UpkeepNetwork.Action action,UpkeepState s,ZDO record)=>new UpkeepNetwork.Command{Request=Guid.NewGuid(),Action=action,Subject=record.m_uid,WorkerToken=s.Worker,Session=session,Revision=s.Revision,Source=true};
        private void Update()
        {
            Player p=Player.m_localPlayer; InventoryGui gui=InventoryGui.instance;
            // Closes when the worker or player is gone or dead, the inventory screen is hidden, or
            // they are more than 8 m apart (squared distance 64).
            if(!worker||!ZNet.instance||!p||p.IsDead()||worker.GetComponent<Character>().IsDead()||!gui||!InventoryGui.IsVisible()||(p.transform.position-worker.transform.position).sqrMagnitude>64){Destroy(gameObject);return;}
            // Open is resent every 2 seconds to keep the lease alive. The rest of the refresh runs
            // at most every 0.2 seconds.
            ZDO record=UpkeepRecord.For(worker); UpkeepState s=UpkeepRecord.Read(record); if(s==null)return; if(Time.unscaledTime>=nextLease){nextLease=Time.unscaledTime+2;UpkeepNetwork.Instance?.Request(Command(UpkeepNetwork.Action.Open,s,record));} if(Time.unscaledTime<next)return; next=Time.unscaledTime+.2f;
            FarmWorkerInventory.Lease lease=FarmWorkerInventory.ReadLease(record); leased=lease!=null&&lease.Active(UpkeepNetwork.Now)&&lease.Matches(session,ZNet.GetUID(),p.GetPlayerID(),p.GetZDOID());
            // A pending move ends only when the player's custom data holds this request's id under
            // the worker's transfer key, the revision has advanced, and no transaction is open.
            // Until then the refresh is skipped.
            if(pending!=Guid.Empty){if(p.m_customData.TryGetValue("fenvelor.worker.transfer."+s.Worker.ToString("N"),out string value)&&value==pending.ToString("N")&&s.Revision>revision&&!s.Pending){pending=Guid.Empty;CancelDrag();}else{status.text="Finishing a move...";return;}}
            // Items are laid out five per row, so item 7 sits at column 2, row 1.
            if(s.Revision!=revision){List<ItemDrop.ItemData> items=FarmCargo.Unpack(s.Cargo);CancelDrag();projection=new Inventory("Upkeep cargo",null,5,Math.Max(10,items.Count)>5?2:1);for(int i=0;i<items.Count;i++){items[i].m_gridPos=new Vector2i(i%5,i/5);projection.GetAllItems().Add(items[i]);}revision=s.Revision;}
            // Recover appears only when the worker holds kept items, and it works only with a
            // lease and no open transaction.
            FarmInventoryPanel.RefreshGrid(grid,projection,gui.m_dragItem); recover.gameObject.SetActive(!FarmCargo.Empty(s.Held)); recover.interactable=leased&&!s.Pending; CargoWindow.Fit(transform,title,grid,recover,status,projection.GetHeight(),Top); status.text=!leased?"Waiting for access. Stay close.":s.Pending?"Finishing a move...":"";
        }
        /// <summary>
        /// Success is detected in Update. This handler only acts on a failure of this panel's own
        /// request.
        /// </summary>
        private void Completed(Guid request,string reason){if(pending!=request||string.IsNullOrEmpty(reason))return;pending=Guid.Empty;CancelDrag();Say(reason);}
        /// <summary>
        /// Moving the refresh deadline two seconds out keeps the message visible before Update
        /// overwrites the status.
        /// </summary>
        private void Say(string text){status.text=text;next=Time.unscaledTime+2;}
        private void CancelDrag(){InventoryGui gui=InventoryGui.instance;if(gui){gui.SetupDragItem(null,null,0);gui.HideSplitDialog();}}
        private void OnDestroy()
        {
            // Releases the lease with a Close command when the state is still readable, and
            // restores the panes hidden by Open.
            if(UpkeepNetwork.Instance)UpkeepNetwork.Instance.Completed-=Completed;ZDO record=worker?UpkeepRecord.For(worker):null;UpkeepState state=UpkeepRecord.Read(record);if(state!=null)UpkeepNetwork.Instance?.Request(Command(UpkeepNetwork.Action.Close,state,record));CancelDrag();InventoryGui gui=InventoryGui.instance;if(gui){gui.m_crafting.gameObject.SetActive(craftingVisible);gui.m_info.gameObject.SetActive(infoVisible);}if(active==this)active=null;
        }
    }
}
