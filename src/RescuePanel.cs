/*
 * Draws one reusable on-screen panel in three modes: waiting for an ally with a respawn button, a
 * progress bar while reviving, and a plain notice. The panel is built on first use under Jotunn's
 * front canvas. Each mode call goes through Show, which rescales and resizes the panel and
 * switches which children are visible. Show returns false when the canvas is missing, and the
 * caller then writes nothing. Hide only deactivates the panel, while Dispose clears the callback
 * and destroys it.
 */
using Jotunn.Managers;
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RevivalStone {
    internal sealed class RescuePanel : IDisposable {
        static readonly Vector2 Center=new Vector2(.5f,.5f);
        RectTransform root,track;
        Image fill;
        Text title,detail,buttonLabel;
        Button respawn;
        UnityAction onRespawn;

        Text Label(Font font,int size,Color color) {
            // Text shrinks to fit, down to size 15, so long messages stay inside the 542×54 box.
            Text text=GUIManager.Instance.CreateText("",root,Center,Center,Vector2.zero,font,size,color,true,Color.black,542,54,false).GetComponent<Text>();
            text.alignment=TextAnchor.MiddleCenter;text.raycastTarget=false;
            text.resizeTextForBestFit=true;text.resizeTextMinSize=15;text.resizeTextMaxSize=size;
            return text;
        }

        void Create(Transform canvas) {
            GUIManager gui=GUIManager.Instance;
            root=gui.CreateWoodpanel(canvas,new Vector2(.5f,.29f),new Vector2(.5f,.29f),Vector2.zero,PanelLayout.Width,PanelLayout.WaitingHeight,false).GetComponent<RectTransform>();
            root.name="Revival Stone";
            root.GetComponent<Image>().raycastTarget=false;
            // Falls back to AveriaSerifBold when the Norse font is not loaded.
            title=Label(gui.NorseBold ? gui.NorseBold : gui.AveriaSerifBold,36,gui.ValheimOrange);
            detail=Label(gui.AveriaSerifBold,21,gui.ValheimBeige);
            respawn=gui.CreateButton("",root,Center,Center,new Vector2(0,-49),366,48).GetComponent<Button>();
            buttonLabel=respawn.GetComponentInChildren<Text>();
            buttonLabel.resizeTextForBestFit=true;buttonLabel.resizeTextMinSize=14;buttonLabel.resizeTextMaxSize=21;
            // The listener calls whatever onRespawn holds at click time, so Wait can replace the
            // callback on every call without stacking listeners.
            respawn.onClick.AddListener(()=>onRespawn?.Invoke());
            track=new GameObject("Ritual",typeof(RectTransform),typeof(Image)).GetComponent<RectTransform>();
            track.SetParent(root,false);track.sizeDelta=new Vector2(504,10);track.anchoredPosition=new Vector2(0,-22);
            track.GetComponent<Image>().color=new Color(0,0,0,.7f);track.GetComponent<Image>().raycastTarget=false;
            fill=new GameObject("Progress",typeof(RectTransform),typeof(Image)).GetComponent<Image>();
            fill.rectTransform.SetParent(track,false);
            fill.rectTransform.anchorMin=Vector2.zero;
            // With the minimum anchor at 0 and zero offsets, the fill spans from the track's left
            // edge to anchorMax.x, which Channel sets from progress.
            fill.rectTransform.offsetMin=fill.rectTransform.offsetMax=Vector2.zero;
            fill.color=gui.ValheimOrange;fill.raycastTarget=false;
        }

        bool Show(float height,bool waiting=false,bool channeling=false) {
            GameObject front=GUIManager.CustomGUIFront;
            if (!front) return false;
            if (!root) Create(front.transform);
            Rect screen=((RectTransform)front.transform).rect;
            // Scale is recomputed on every call, so the panel follows screen resizes and each
            // mode's height.
            root.localScale=Vector3.one*PanelLayout.Scale(screen.width,screen.height,height);
            root.sizeDelta=new Vector2(PanelLayout.Width,height);
            root.gameObject.SetActive(true);
            respawn.gameObject.SetActive(waiting);track.gameObject.SetActive(channeling);
            // Waiting shows the title, text and button. Channeling hides the text and shows the
            // bar. A notice shows only the text.
            title.gameObject.SetActive(waiting||channeling);detail.gameObject.SetActive(!channeling);
            detail.rectTransform.anchoredPosition=new Vector2(0,waiting ? 9 : 0);
            title.rectTransform.anchoredPosition=new Vector2(0,waiting ? 52 : 12);
            return true;
        }

        internal void Wait(double seconds,bool countdown,UnityAction normalRespawn) {
            if (!Show(PanelLayout.WaitingHeight,waiting:true)) return;
            onRespawn=normalRespawn;
            title.text="Waiting for an ally";
            detail.text=PanelLayout.WaitingText(seconds,countdown);
            buttonLabel.text=Localization.instance.Localize("Respawn normally   [$KEY_Use]");
        }

        internal void Channel(float progress,bool submitted) {
            if (!Show(110,channeling:true)) return;
            // Progress is a 0..1 fraction: 0.4 shows as a 40 percent label and fills 40 percent of
            // the 504-wide track.
            title.text=submitted ? "Waiting for your ally" : $"Reviving ally   {progress:P0}";
            fill.rectTransform.anchorMax=new Vector2(progress,1);
        }

        internal void Notify(string message) {
            if (!Show(90)) return;
            detail.text=message;
        }

        internal void Hide() {
            if (root && root.gameObject.activeSelf) root.gameObject.SetActive(false);
        }

        public void Dispose() {
            onRespawn=null;
            if (root) UnityEngine.Object.Destroy(root.gameObject);
        }
    }
}
