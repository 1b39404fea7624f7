/*
 * Holds the revival flow's decision logic and its on-disk record; the only scene access is the
 * input check. Window is the host's per-victim state: a helper claims it with Begin and may
 * Cancel. Grant follows once the ritual time has passed, and Complete confirms the victim's return
 * and closes the window. Payment settles a grave against a stored receipt, and Ledger keeps one
 * file per player holding a non-zero id until it is acknowledged.
 */
using System;
using UnityEngine;

namespace RevivalStone {
    internal static class GraveRules {
        internal const string Normal="Player_tombstone",Temporary="RevivalStone_EmptyGrave";

        internal static bool Allowed(int prefab)
            =>prefab==Normal.GetStableHashCode()||prefab==Temporary.GetStableHashCode();

        internal static bool NeedsMarker(bool emptyAtDeath,bool sawSetup,ZDOID grave)
            =>emptyAtDeath&&!sawSetup&&grave==ZDOID.None;

        internal static bool ReadyToRemove(bool retired,double now,double expiry)
            =>retired||now>=expiry;
    }

    // If the player was typing, require the key to be released after focus returns.
    internal sealed class RespawnShortcut {
        bool waitForRelease;
        /// <summary>
        /// Typing sets the latch. Once focus returns, frames with the key held or pressed keep the
        /// latch set, the first frame with neither clears it, and only a later press counts.
        /// </summary>
        internal bool Pressed(bool typing,bool held,bool down) {
            if (typing) {waitForRelease=true;return false;}
            if (waitForRelease) {waitForRelease=held || down;return false;}
            return down;
        }
    }

    internal static class RespawnInput {
        internal static bool Typing() {
            if (Chat.instance&&Chat.instance.HasFocus()) return true;
            if ((Console.instance&&Console.IsVisible())||(TextInput.instance&&TextInput.IsVisible())) return true;
            GameObject current=UnityEngine.EventSystems.EventSystem.current
                ?UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject:null;
            if (!current||!current.activeInHierarchy) return false;
            UnityEngine.UI.InputField unity=current.GetComponent<UnityEngine.UI.InputField>();
            if (unity) return unity.isFocused;
            Component modern=current.GetComponent("TMP_InputField")??current.GetComponent("GuiInputField");
            if (modern) {
                System.Reflection.PropertyInfo focused=modern.GetType().GetProperty("isFocused");
                object value=focused!=null?focused.GetValue(modern):null;
                // Any result other than an explicit false counts as typing, so a field without a
                // readable isFocused blocks the shortcut.
                return value is not false;
            }
            return false;
        }
    }

    internal static class Rules {
        internal const int MaxWindow=900,MaxRitual=60;
        internal const float Movement=0.45f;

        internal static string Prefab(Station station) {
            switch (station) {
                case Station.Forge: return "forge";
                case Station.BlackForge: return "blackforge";
                case Station.ArtisanTable: return "piece_artisanstation";
                case Station.GaldrTable: return "piece_magetable";
                default: return "piece_workbench";
            }
        }

        /// <summary>
        /// Caps the ritual at 60 s and at one second below the window, and never goes under 1. A
        /// window of 30 with 90 s requested gives 29, and a window of 1 gives 1.
        /// </summary>
        internal static int Duration(int window,int seconds) => Math.Max(1,Math.Min(Math.Min(MaxRitual,seconds),window-1));
        /// <summary>
        /// Percent is clamped to 1..100 and the result is at least 1. A maximum of 200 at 25
        /// percent gives 50.
        /// </summary>
        internal static float Health(float maximum,int percent) => Math.Max(1,maximum*Math.Max(1,Math.Min(100,percent))/100);
        internal static bool Eligible(long victim,long helper,bool alive,bool stone,float distance,float limit)
            => victim!=0 && helper!=0 && helper!=victim && alive && stone && distance>=0 && distance<=limit;
        internal static bool CanReturn(double now,double deadline,double registrationLimit,bool accepted)
            =>now<deadline&&(accepted||now<registrationLimit);
        internal static bool Interrupted(bool move,bool damage,float moved,bool hurt)
            =>(move&&moved>Movement)||(damage&&hurt);
    }

    sealed class Window {
        /// <summary>
        /// A grant must arrive within 8 s after Finish, and a granted victim then has 45 s to
        /// return.
        /// </summary>
        internal const double Latitude=8;
        const double DeliveryLimit=45;
        internal readonly long Victim;
        internal readonly double Deadline;
        internal long Helper{get;private set;}
        internal long Attempt{get;private set;}
        internal double Finish{get;private set;}
        internal double ReceiptDeadline{get;private set;}
        internal bool Granted=>ReceiptDeadline>0;
        internal bool Closed{get;private set;}

        internal Window(long victim,double deadline){Victim=victim;Deadline=deadline;}
        internal bool Expired(double now)=>Closed||now>=(Granted ? ReceiptDeadline : Deadline);
        internal bool Begin(long helper,long attempt,double now,int seconds,bool valid) {
            // Rejects a second helper while one holds the window, zero ids, and rituals that would
            // end at or after Deadline. For example, starting at now 100 for 10 s needs a Deadline
            // above 110.
            if (!valid||helper==0||helper==Victim||Helper!=0||attempt==0||Closed||seconds<1||now+seconds>=Deadline) return false;
            Helper=helper;Attempt=attempt;Finish=now+seconds;
            return true;
        }
        internal bool Cancel(long helper,long attempt){
            // Only the helper and attempt that began the ritual can cancel, and only before the
            // grant. Clearing both lets another Begin succeed.
            bool own=!Granted&&!Closed&&Helper!=0&&Helper==helper&&Attempt==attempt;
            if (own) {Helper=Attempt=0;}
            return own;
        }

        internal bool Grant(long helper,long attempt,double now,bool valid) {
            // With Finish at 110, a grant is accepted any time from 110 to 118. Granting at 112
            // sets the receipt deadline to 157.
            if (!valid||Granted||Expired(now)||now<Finish||now>Finish+Latitude
                ||Helper==0||helper!=Helper||attempt!=Attempt) return false;
            ReceiptDeadline=now+DeliveryLimit;
            return true;
        }

        internal bool Complete(long victim,double now,bool newBodyNearGrave)
            =>Granted&&!Expired(now)&&Victim==victim&&newBodyNearGrave&&(Closed=true);

        internal void Close(){ Closed = true; }
    }

    internal static class Payment {
        internal static bool ReadReceipt(string raw,out long previous) {
            // A null receipt means none is stored and succeeds with 0. A stored value must parse
            // to a non-zero number.
            previous=0;return raw==null||(long.TryParse(raw,out previous)&&previous!=0);
        }

        // Equality is the evidence that this exact grave has already been paid.
        internal static bool Settle(long id,long previous,Func<bool> remove,Action<long> remember) {
            if (id==0) return false;
            if (id==previous) return true;
            if (!remove()) return false;
            remember(id);
            return true;
        }
    }

    // One file means at most one uncertain stone charge per human account. Malformed, zero or
    // unacknowledged values are restored as blockers; a failed blocker write retries the disk
    // operation without returning data that could not be restored after a crash.
    internal sealed class Ledger {
        readonly string folder;
        readonly Action<Exception> report;
        /// <summary>
        /// Maps a player to an id; 0 marks a file that was found but could not be read.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<long,long> due=new System.Collections.Generic.Dictionary<long,long>();
        /// <summary>
        /// Players whose id is held in memory but not yet written to disk; TryGet and Ack ignore
        /// them.
        /// </summary>
        readonly System.Collections.Generic.HashSet<long> unsaved=new System.Collections.Generic.HashSet<long>();

        internal Ledger(string folder,Action<Exception> report=null) {
            this.folder=folder;this.report=report;
            System.IO.Directory.CreateDirectory(folder);
            foreach (string path in System.IO.Directory.GetFiles(folder,"*.due")) {
                long player;
                if (!long.TryParse(System.IO.Path.GetFileNameWithoutExtension(path),out player)) continue;
                // Registering the player before reading makes a damaged or unreadable file still
                // count as pending.
                due[player]=0;
                try {
                    long id;
                    if (!long.TryParse(System.IO.File.ReadAllText(path),out id)
                        ||id==0) {
                        report?.Invoke(new System.IO.InvalidDataException(
                            "Check damaged Revival Stone ledger: "+path));
                    } else due[player]=id;
                } catch (Exception e) when (e is System.IO.IOException||e is UnauthorizedAccessException) {
                    report?.Invoke(e);
                }
            }
        }

        internal bool Pending(long player) => due.ContainsKey(player);
        string PathFor(long player) => System.IO.Path.Combine(folder,player+".due");

        internal void Record(long player,long id) {
            if (id==0||Pending(player)) return;
            due.Add(player,id);unsaved.Add(player);Persist(player);
        }

        void Persist(long player) {
            string path=PathFor(player);
            try {
                string temp=path+".tmp";long id=due[player];
                // The id is written to a temporary name first and then moved into place, so the
                // .due file is not left half-written.
                System.IO.File.WriteAllText(temp,id.ToString());
                System.IO.File.Move(temp,path);
                unsaved.Remove(player);
            } catch (Exception e) when (e is System.IO.IOException||e is UnauthorizedAccessException) {
                report?.Invoke(e);
            }
        }

        internal void RetryWrites() {
            if (unsaved.Count==0) return;
            // The set is copied first because Persist removes entries from it during the loop.
            foreach (long player in System.Linq.Enumerable.ToArray(unsaved)) Persist(player);
        }

        internal bool TryGet(long player,out long id) {
            return due.TryGetValue(player,out id)&&id!=0&&!unsaved.Contains(player);
        }

        internal void Ack(long player,long id) {
            long recorded;
            if (id==0||unsaved.Contains(player)||!due.TryGetValue(player,out recorded)||recorded!=id) return;
            // The entry is removed only after the file is deleted, so a failed delete leaves the
            // player pending.
            try {System.IO.File.Delete(PathFor(player));due.Remove(player);}
            catch (Exception e) when (e is System.IO.IOException||e is UnauthorizedAccessException) {report?.Invoke(e);}
        }
    }
}
