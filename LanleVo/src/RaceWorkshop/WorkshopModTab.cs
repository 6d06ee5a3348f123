/*
 * Moves this mod's own rule rows out of the game's rules values menu into a new scrollable page,
 * and adds a cloned tab header that selects that page through the native tab system. Capture
 * snapshots the native rows' layout first, and Ensure builds the page and tab in a hidden staging
 * object, then restores that snapshot. If any step throws, Ensure puts every row, list and tab
 * back. WorkshopSurprisePageGuard patches a sibling assembly's AddOption so that it adds no rows
 * to the new page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Menus;
using Menus.UI.Rules;
using LanleVo.ChaosCards;
using LanleVo.ChaosSystems;
using LanleVo.TankCards;
using TMPro;
using UI;
using UI.TabsSystem.Tabs;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
namespace LanleVo.RaceWorkshop
{
    /// <summary>
    /// Shared static state: the layout snapshot, the menu it belongs to, and a guard against
    /// re-entry while Ensure is building.
    /// </summary>
    internal static class WorkshopModTab
    {
        /// <summary>
        /// The page GameObject gets this name, and Capture, Ensure and AllowNativePage all compare
        /// against it to recognise the Mods page.
        /// </summary>
        internal const string PageName="LanleVo Mod Settings";
        /// <summary>
        /// Each native row's anchoredPosition, as Capture recorded it, so Ensure can undo any
        /// shifts once this mod's rows are gone.
        /// </summary>
        private static readonly Dictionary<RectTransform,Vector2> positions=new Dictionary<RectTransform,Vector2>();
        /// <summary>
        /// The sizeDelta of each native row's scroll content, recorded alongside the positions.
        /// </summary>
        private static readonly Dictionary<RectTransform,Vector2> sizes=new Dictionary<RectTransform,Vector2>();
        /// <summary>
        /// True only while Ensure runs, so a menu callback fired during building cannot start a
        /// second build; the finally block always clears it.
        /// </summary>
        private static bool creating;
        private static GameRulesValuesMenu captured;
        /// <summary>
        /// Snapshots one menu's layout once: it skips null, the Mods page's own menu and a repeat
        /// call for the same menu, and clears the old snapshot before refilling it from the non-mod
        /// rows.
        /// </summary>
        internal static void Capture(GameRulesValuesMenu menu)
        {
            if(!menu||menu.name==PageName||captured==menu)return;
            captured=menu; positions.Clear(); sizes.Clear();
            foreach(GameRulesOption option in menu.options.SelectMany(l=>l.gameRulesOptionList).Where(o=>o&&!Mod(o)))
            {
                if(option.transform is RectTransform rt)positions[rt]=rt.anchoredPosition;
                if(option.scrollRect&&option.scrollRect.content)sizes[option.scrollRect.content]=option.scrollRect.content.sizeDelta;
            }
        }
        /// <summary>
        /// Matches the lobby option types this assembly puts on the rules menu; only these rows are
        /// moved.
        /// </summary>
        static bool Owned(GameRulesOption option)
            =>option&&(option is WorkshopLobbyOption||option is TankLobbyOption||option is LanleVo.ChaosSystems.ChaosLobbyOption
              ||option is LanleVo.ChaosCards.ChaosLobbyOption||option is ChaosPatchLobbyOption);
        /// <summary>
        /// True for a row whose concrete type is a subclass defined neither in the game's assembly
        /// nor in this one, and is not one of the owned types.
        /// </summary>
        internal static bool IsThirdPartyOption(GameRulesOption option)
        {
            if(!option||Owned(option))return false;
            Type type=option.GetType(); if(type==typeof(GameRulesOption))return false;
            if(type.Assembly==typeof(GameRulesOption).Assembly)return false;
            return type.Assembly!=typeof(WorkshopModTab).Assembly;
        }
        static bool Mod(GameRulesOption option)=>Owned(option);
        /// <summary>
        /// Finds in a cloned hierarchy the component matching item in the original. It records
        /// sibling indices while walking from item up to original, then replays them from copy
        /// down, so copy must have the same child order. A null item gives null, and an item
        /// outside original throws, which sends Ensure into its rollback.
        /// </summary>
        static T Map<T>(T item,Transform original,Transform copy)where T:Component
        {
            if(!item)return null;
            Stack<int> path=new Stack<int>(); Transform cursor=item.transform;
            while(cursor!=original)
            {
                path.Push(cursor.GetSiblingIndex()); cursor=cursor.parent;
                if(!cursor)throw new InvalidOperationException("Tab reference outside its header");
            }
            while(path.Count>0)copy=copy.GetChild(path.Pop());
            return copy.GetComponent<T>();
        }
        /// <summary>
        /// Builds a 2px strip across the top or bottom edge of parent, inset 12px on each side by
        /// the -24 width. Its raycastTarget is off so it never takes clicks.
        /// </summary>
        static Image Gradient(Transform parent,string name,bool top)
        {
            GameObject go=new GameObject(name,typeof(RectTransform),typeof(Image));
            go.transform.SetParent(parent,false);
            RectTransform rt=(RectTransform)go.transform;
            rt.anchorMin=new Vector2(0,top?1:0);rt.anchorMax=new Vector2(1,top?1:0);
            rt.pivot=new Vector2(.5f,top?1:0);rt.sizeDelta=new Vector2(-24,2);rt.anchoredPosition=Vector2.zero;
            Image image=go.GetComponent<Image>();image.color=new Color(.2f,.25f,.35f,.35f);image.raycastTarget=false;
            return image;
        }
        /// <summary>
        /// Builds the Mods page once per rules menu. It proceeds only for the live GameRulesMenu's
        /// own rulesValues, when no tab named PageName exists yet and at least one owned row is
        /// present.
        /// </summary>
        internal static void Ensure(GameRulesValuesMenu source)
        {
            GameRulesMenu menu=GameRulesMenu.instance;
            if(creating||!menu||source!=menu.rulesValues||!menu.rulesTabs
               ||menu.rulesTabs.tabs.Any(t=>t.root&&t.root.name==PageName))return;
            // Installed before any early return, so the AddOption patch can be in place before the
            // Mods page exists.
            WorkshopSurprisePageGuard.Install();
            GameRulesOption[] mod=source.options.SelectMany(l=>l.gameRulesOptionList).Where(Mod).ToArray();
            if(mod.Length==0)return;
            // The owner tab is the one whose root is, or contains, the source menu; its root
            // supplies the page geometry and its header the visuals to clone.
            Tab owner=menu.rulesTabs.tabs.FirstOrDefault(t=>source.transform==t.root.transform||source.transform.IsChildOf(t.root.transform));
            if(owner==null)return;
            creating=true;
            // The staging object starts inactive, so the new page and header stay inactive until
            // they are moved out. The finally block destroys it whether or not the build succeeds.
            GameObject staging=new GameObject("Mod tab staging"); staging.SetActive(false);
            GameObject page=null,tab=null;
            // These snapshots hold everything the try block changes on the rows, lists and tab
            // array, so the catch block can put each value back by index.
            GameRulesOption[][] oldOptions=source.options.Select(l=>l.gameRulesOptionList.ToArray()).ToArray();
            Transform[] parents=mod.Select(o=>o.transform.parent).ToArray();
            Vector3[] oldPositions=mod.Select(o=>o.transform.localPosition).ToArray();
            Vector3[] scales=mod.Select(o=>o.transform.localScale).ToArray();
            Vector2[] anchorMins=mod.Select(o=>o.transform is RectTransform r?r.anchorMin:Vector2.zero).ToArray();
            Vector2[] anchorMaxs=mod.Select(o=>o.transform is RectTransform r?r.anchorMax:Vector2.zero).ToArray();
            Vector2[] pivots=mod.Select(o=>o.transform is RectTransform r?r.pivot:Vector2.zero).ToArray();
            Vector2[] sizeDeltas=mod.Select(o=>o.transform is RectTransform r?r.sizeDelta:Vector2.zero).ToArray();
            ScrollRect[] scrollers=mod.Select(o=>o.scrollRect).ToArray();
            Image[] topGradients=mod.Select(o=>o.topScrollGradient).ToArray();
            Image[] bottomGradients=mod.Select(o=>o.bottomScrollGradient).ToArray();
            Tab[] tabs=menu.rulesTabs.tabs;
            try
            {
                page=new GameObject(PageName,typeof(RectTransform)); page.SetActive(false);
                page.transform.SetParent(staging.transform,false);
                GameRulesValuesMenu modMenu=page.AddComponent<GameRulesValuesMenu>();
                modMenu.hoverSfx=source.hoverSfx;
                RectTransform prt=(RectTransform)page.transform;
                if(owner.root.transform is RectTransform original)
                {
                    prt.anchorMin=original.anchorMin;prt.anchorMax=original.anchorMax;prt.pivot=original.pivot;
                    prt.sizeDelta=original.sizeDelta;prt.anchoredPosition=original.anchoredPosition;
                }
                else {prt.anchorMin=Vector2.zero;prt.anchorMax=Vector2.one;prt.offsetMin=prt.offsetMax=Vector2.zero;}
                GameObject scroller=new GameObject("Mods scroll",typeof(RectTransform),typeof(ScrollRect));
                scroller.transform.SetParent(page.transform,false);
                RectTransform srt=(RectTransform)scroller.transform;
                srt.anchorMin=Vector2.zero; srt.anchorMax=Vector2.one;
                // The scroll area keeps 20px margins on the left, right and bottom, and 44px at
                // the top.
                srt.offsetMin=new Vector2(20,20); srt.offsetMax=new Vector2(-20,-44);
                GameObject viewport=new GameObject("Mods viewport",typeof(RectTransform),typeof(Image),typeof(RectMask2D),typeof(Mask));
                viewport.transform.SetParent(scroller.transform,false);
                RectTransform vrt=(RectTransform)viewport.transform;
                vrt.anchorMin=Vector2.zero; vrt.anchorMax=Vector2.one;
                // The 24px cut on the right keeps rows clear of the 14px scrollbar anchored to
                // that edge.
                vrt.offsetMin=Vector2.zero; vrt.offsetMax=new Vector2(-24,0);
                // The Mask needs a graphic to clip against; showMaskGraphic false keeps that white
                // image itself from drawing.
                viewport.GetComponent<Image>().color=Color.white;viewport.GetComponent<Mask>().showMaskGraphic=false;
                GameObject content=new GameObject("Mods rows",typeof(RectTransform));
                content.transform.SetParent(vrt,false);
                RectTransform crt=(RectTransform)content.transform;
                ScrollRect sr=scroller.GetComponent<ScrollRect>();
                sr.viewport=vrt;sr.content=crt;sr.horizontal=false;sr.vertical=true;
                // Clamped movement stops the content at its ends instead of letting it spring past
                // them.
                sr.movementType=ScrollRect.MovementType.Clamped;sr.scrollSensitivity=45;
                Image topGradient=Gradient(scroller.transform,"Mods top gradient",true);
                Image bottomGradient=Gradient(scroller.transform,"Mods bottom gradient",false);
                GameObject bar=new GameObject("Mods scrollbar",typeof(RectTransform),typeof(Image),typeof(Scrollbar));
                bar.transform.SetParent(scroller.transform,false);
                RectTransform brt=(RectTransform)bar.transform;
                brt.anchorMin=new Vector2(1,0);brt.anchorMax=Vector2.one;brt.pivot=new Vector2(1,.5f);
                brt.sizeDelta=new Vector2(14,0);brt.anchoredPosition=Vector2.zero;
                bar.GetComponent<Image>().color=new Color(.1f,.12f,.16f,.18f);
                GameObject handle=new GameObject("Mods scrollbar handle",typeof(RectTransform),typeof(Image));
                handle.transform.SetParent(bar.transform,false);
                RectTransform hrt=(RectTransform)handle.transform;
                hrt.anchorMin=Vector2.zero;hrt.anchorMax=Vector2.one;hrt.offsetMin=hrt.offsetMax=Vector2.zero;
                handle.GetComponent<Image>().color=new Color(.25f,.3f,.4f,.8f);
                Scrollbar scroll=bar.GetComponent<Scrollbar>();
                scroll.handleRect=hrt;scroll.targetGraphic=handle.GetComponent<Image>();
                scroll.direction=Scrollbar.Direction.BottomToTop;sr.verticalScrollbar=scroll;
                // Preserve the native row height, but never less than 48px.
                float rowHeight=Mathf.Max(((RectTransform)mod[0].transform).rect.height,48);
                // OrderBy is stable, so rows that share a namespace keep their original order
                // within that group.
                GameRulesOption[] rows=mod.OrderBy(o=>o.GetType().Namespace).ToArray();
                for(int i=0;i<rows.Length;i++)
                {
                    GameRulesOption option=rows[i];
                    // Each row is reparented with worldPositionStays false and its scale reset, so
                    // it takes the new layout and not its old transform.
                    option.transform.SetParent(crt,false);option.transform.localScale=Vector3.one;option.gameObject.SetActive(true);
                    if(option.mainContainer)option.mainContainer.gameObject.SetActive(true);
                    // The rows are repointed at the new ScrollRect and gradients so that their own
                    // scroll handling drives this page; the catch block restores the old
                    // references.
                    option.scrollRect=sr;option.topScrollGradient=topGradient;option.bottomScrollGradient=bottomGradient;
                    RectTransform ort=(RectTransform)option.transform;
                    ort.anchorMin=new Vector2(0,1);ort.anchorMax=new Vector2(1,1);ort.pivot=new Vector2(.5f,1);
                    // Rows stack from the top edge at a 16px offset. With rowHeight 48, the row at
                    // i=2 sits at y = -16 - 2*48 = -112.
                    ort.sizeDelta=new Vector2(-16,rowHeight);ort.anchoredPosition=new Vector2(0,-16-i*rowHeight);
                }
                crt.anchorMin=new Vector2(0,1);crt.anchorMax=new Vector2(1,1);crt.pivot=new Vector2(.5f,1);
                // The content is tall enough for every row plus 16px top and bottom padding: 3
                // rows of 48 give 3*48 + 32 = 176.
                crt.sizeDelta=new Vector2(0,rowHeight*rows.Length+32);crt.anchoredPosition=Vector2.zero;
                sr.verticalNormalizedPosition=1;
                // The new menu holds a single list with the sorted rows, and it shares the native
                // apply and reset buttons and input modules.
                modMenu.options=new[]{new GameRulesValuesMenu.GameRulesOptionList{gameRulesOptionList=rows}};
                WorkshopSettingsBrowser.Attach(modMenu,rows,crt,sr,rowHeight);
                modMenu.applyButton=menu.applyButton;modMenu.resetButton=menu.resetButton;
                modMenu.eventSystem=menu.eventSystem;modMenu.uiInputModule=menu.uiInputModule;
                // The source lists are filtered only after the new menu is fully wired, and the
                // catch block restores them from oldOptions.
                foreach(GameRulesValuesMenu.GameRulesOptionList list in source.options)
                    list.gameRulesOptionList=list.gameRulesOptionList.Where(o=>!Mod(o)).ToArray();
                page.AddComponent<WorkshopModTabNativeRowsGuard>().nativePage=owner.root;
                // Restore native row positions before activating the new Mods page.
                // Another plugin may add native options before this page is built;
                // in that case the current layout is kept instead of guessing one.
                IReadOnlyList<GameRulesOption> current=source.options.SelectMany(l=>l.gameRulesOptionList).Where(o=>o).ToArray();
                // The snapshot is applied only when every current native row appears in it; any
                // unknown row keeps the present layout.
                if(!current.Any(o=>o.transform is RectTransform ort && !positions.ContainsKey(ort)))
                {
                    foreach(KeyValuePair<RectTransform,Vector2> position in positions)
                        if(position.Key)position.Key.anchoredPosition=position.Value;
                    foreach(KeyValuePair<RectTransform,Vector2> size in sizes)
                        if(size.Key)size.Key.sizeDelta=size.Value;
                }
                else WorkshopPlugin.Instance.Note("Preserving native Rules layout: other plugins added new rows after the initial layout snapshot.");
                // The page becomes a sibling of the owner's root, so it lies in the same area the
                // tab system switches between.
                page.transform.SetParent(owner.root.transform.parent,false);
                // The whole header is cloned, and Map then points headerLabel, iconHolder and
                // container at the copy's matching children; the new tab copies every colour and
                // radius but has no icon.
                tab=UnityEngine.Object.Instantiate(owner.containerLayout.gameObject,staging.transform);
                Transform originalVisuals=owner.containerLayout.transform;
                Tab modTab=new Tab{headerName=owner.headerName,icon=null,defaultColor=owner.defaultColor,selectedColor=owner.selectedColor,defaultLabelColor=owner.defaultLabelColor,selectedLabelColor=owner.selectedLabelColor,iconColor=owner.iconColor,defaultBorderRadius=owner.defaultBorderRadius,selectedBorderRadius=owner.selectedBorderRadius,
                    headerLabel=Map(owner.headerLabel,originalVisuals,tab.transform),iconHolder=Map(owner.iconHolder,originalVisuals,tab.transform),container=Map(owner.container,originalVisuals,tab.transform),containerLayout=tab.GetComponent<LayoutElement>(),
                    root=page,onSelect=new UnityEvent(),onDeselect=new UnityEvent()};
                // The index is read before the append, so it is the new tab's position, and the
                // button closures below select it.
                int index=menu.rulesTabs.tabs.Length;
                menu.rulesTabs.tabs=menu.rulesTabs.tabs.Concat(new[]{modTab}).ToArray();
                tab.name="Mods tab";
                // Call the native tab system itself so its own selection path runs.
                foreach(CustomButton button in tab.GetComponentsInChildren<CustomButton>(true))
                {
                    // Fresh events drop every listener copied from the owner's header, and submit
                    // and click then route only to Select(index); onEnter is left empty.
                    button.onEnter=new UnityEvent();button.onSubmit=new UnityEvent();
                    button.onSubmit.AddListener(()=>menu.rulesTabs.Select(index));
                }
                foreach(UnityEngine.UI.Button button in tab.GetComponentsInChildren<UnityEngine.UI.Button>(true))
                {
                    button.onClick=new UnityEngine.UI.Button.ButtonClickedEvent();
                    button.onClick.AddListener(()=>menu.rulesTabs.Select(index));
                }
                tab.transform.SetParent(originalVisuals.parent,false);
                // Freeze only this tab's native label colours.
                tab.AddComponent<WorkshopModTabPersistentLabel>().tab=modTab;
                // The header is activated before Init and then deselected, so the Mods tab starts
                // out unselected.
                tab.SetActive(true); modTab.Init(); modTab.Deselect();
                WorkshopPlugin.Instance.Note("Moved "+rows.Length+" Expanded settings into Mods; third-party options remain in Rules.");
            }
            catch(Exception e)
            {
                // Rollback reverses each step: it restores the tab array, puts each surviving row
                // back under its old parent with its old transform and scroll references, restores
                // the lists, and destroys any page or header already built.
                menu.rulesTabs.tabs=tabs;
                for(int i=0;i<mod.Length;i++)if(mod[i])
                {
                    mod[i].transform.SetParent(parents[i],false);mod[i].gameObject.SetActive(true);
                    if(mod[i].transform is RectTransform rrt)
                    {
                        rrt.anchorMin=anchorMins[i];rrt.anchorMax=anchorMaxs[i];rrt.pivot=pivots[i];rrt.sizeDelta=sizeDeltas[i];
                    }
                    mod[i].transform.localPosition=oldPositions[i];mod[i].transform.localScale=scales[i];
                    mod[i].scrollRect=scrollers[i];
                    mod[i].topScrollGradient=topGradients[i];
                    mod[i].bottomScrollGradient=bottomGradients[i];
                }
                for(int i=0;i<source.options.Length;i++)source.options[i].gameRulesOptionList=oldOptions[i];
                if(page)UnityEngine.Object.Destroy(page); if(tab)UnityEngine.Object.Destroy(tab);
                WorkshopPlugin.Instance.Note("Mod settings tab failed; original rows restored: "+e);
            }
            finally{creating=false;UnityEngine.Object.Destroy(staging);}
        }
    }
    // LanleVo.Surprise can append its own native Rule rows after the Mods
    // page has been built. Keep the interception scoped to that page instead
    // of replacing Surprise's own workflow for other tabs.
    internal static class WorkshopSurprisePageGuard
    {
        /// <summary>
        /// One Harmony instance holds the AddOption patch under its own ID.
        /// </summary>
        static readonly HarmonyLib.Harmony harmony=new HarmonyLib.Harmony("RenroTro.Expanded.SurpriseRulesIsolation");
        /// <summary>
        /// Set once the patch is applied, or once patching fails or finds a mismatch, so later
        /// calls stop retrying. It stays false when the type is not found, so a later Ensure can
        /// look again.
        /// </summary>
        static bool installed;
        internal static void Install()
        {
            if(installed)return;
            Type surpriseType=null;
            // The two sibling mods are loaded as independent assemblies.
            // Do not require a compile-time dependency or a fixed executing
            // assembly order; reflect only the Surprise type.
            foreach(System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // The false argument makes GetType return null instead of throwing, so the loop
                // just goes on to the next assembly.
                surpriseType=assembly.GetType("LanleVo.Surprise.RulesMenuPatch",false);
                if(surpriseType!=null)break;
            }
            if(surpriseType==null)return;
            var target=HarmonyLib.AccessTools.Method(surpriseType,"AddOption");
            if(target==null)
            {
                if(WorkshopPlugin.Instance)WorkshopPlugin.Instance.Note("Surprise compatibility: AddOption method not found; preserving native behaviour.");
                installed=true;return;
            }
            try
            {
                var parameters=target.GetParameters();
                // The prefix reads its argument by position as a GameRulesValuesMenu, so the patch
                // is applied only when AddOption has exactly that one parameter.
                if(parameters.Length!=1||parameters[0].ParameterType!=typeof(GameRulesValuesMenu))
                {
                    if(WorkshopPlugin.Instance)WorkshopPlugin.Instance.Note("Surprise compatibility: unexpected AddOption signature.");
                    installed=true;return;
                }
                var prefix=HarmonyLib.AccessTools.Method(typeof(WorkshopSurprisePageGuard),nameof(AllowNativePage));
                harmony.Patch(target,prefix:new HarmonyLib.HarmonyMethod(prefix));
                installed=true;
                if(WorkshopPlugin.Instance)WorkshopPlugin.Instance.Note("Surprise compatibility: blocking its rule insertion on the synthetic Mods page.");
            }
            catch(Exception e)
            {
                installed=true;
                if(WorkshopPlugin.Instance)WorkshopPlugin.Instance.Note("Surprise compatibility guard unavailable: "+e.Message);
            }
        }
        /// <summary>
        /// As a Harmony prefix, returning false skips the original AddOption. __0 binds the first
        /// argument by position, and the call runs unless that menu is the one named PageName.
        /// </summary>
        static bool AllowNativePage(GameRulesValuesMenu __0)=>!__0 || __0.name!=WorkshopModTab.PageName;
    }
}
