/*
 * Holds the fixed-size message passed between host and players, plus two pure helpers: one sizes
 * and words the waiting panel, the other picks a spot beside a grave. Encode writes and Decode
 * reads fields in one fixed order, and Decode can drop a message through a caller filter.
 * Placement gets its ground probe and free-space test as callbacks.
 */
using UnityEngine;

namespace RevivalStone {
    internal readonly struct Packet {
        /// <summary>
        /// Matches Decode's reads: a 4-byte op, three 8-byte longs, a 4-byte id, a 12-byte vector
        /// and a 4-byte float make 48, and the RPC handler drops any other size.
        /// </summary>
        internal const int Size = 48;
        internal readonly Op Op;
        internal readonly long Key, Attempt;
        internal readonly ZDOID Grave;
        internal readonly Vector3 Point;
        internal readonly float Time;

        internal Packet(Op op, long key, long attempt = 0, ZDOID grave = default, Vector3 point = default, float time = 0) {
            Op=op; Key=key; Attempt=attempt; Grave=grave; Point=point; Time=time;
        }

        internal ZPackage Encode() {
            ZPackage p=new ZPackage();
            p.Write((int)Op);p.Write(Key);p.Write(Attempt);p.Write(Grave.UserID);p.Write(Grave.ID);p.Write(Point);p.Write(Time);
            return p;
        }

        internal static Packet Decode(ZPackage p, System.Func<Op,long,long,bool> accept = null) {
            Op op=(Op)p.ReadInt();
            long key=p.ReadLong(), attempt=p.ReadLong(), user=p.ReadLong();
            uint id=p.ReadUInt();
            // A rejected message returns default before the point and time are read, and an id of
            // 0 becomes ZDOID.None.
            if (accept != null && !accept(op,key,user)) return default;
            return new Packet(op,key,attempt,id==0?ZDOID.None:new ZDOID(user,id),p.ReadVector3(),p.ReadSingle());
        }
    }

    internal static class PanelLayout {
        internal const float Width=600, WaitingHeight=200;

        internal static float Scale(float width,float height,float panelHeight)
            => Mathf.Clamp01(Mathf.Min((width-24)/Width,height*0.5f/panelHeight));

        internal static string WaitingText(double seconds,bool countdown)
            => countdown
                ? $"Time left for revival   <color=#FFA13C>{System.Math.Max(0,System.Math.Ceiling(seconds))} s</color>"
                : "An ally can revive you at your grave";
    }

    internal static class Placement {
        static readonly Vector3[] Directions={Vector3.right,Vector3.left,Vector3.forward,Vector3.back};

        internal static bool TryFind(Vector3 grave,System.Func<Vector3,float?> floorAt,System.Func<Vector3,bool> clear,out Vector3 point) {
            foreach (Vector3 d in Directions) {
                point=grave+d*1.15f;
                float? floor=floorAt(point+Vector3.up);
                // The four sides are tried in order, and a floor counts only within 1.6 of the
                // grave's height. The point is raised 0.25 above that floor. If every side fails,
                // a point 0.6 above the grave is tested.
                if (floor.HasValue && System.Math.Abs(floor.Value-grave.y)<1.6f) {
                    point.y=floor.Value+0.25f;
                    if (clear(point)) return true;
                }
            }
            point=grave+Vector3.up*0.6f;
            return clear(point);
        }
    }
}
