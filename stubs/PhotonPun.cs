// Stand-in for Photon PUN, which can't be had here: every client lives in this one process, so an
// RPC calls the named [PunRPC] method on the PhotonViews that share the sender's ViewID.
using System;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
        Others,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute
    {
    }

    public static class PhotonNetwork
    {
        public static bool IsMasterClient { get; set; } = true;
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviour
    {
    }

    public sealed class PhotonView : MonoBehaviour
    {
        public int ViewID;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            foreach (var view in FindObjectsOfType<PhotonView>())
            {
                if (view.ViewID != ViewID || (target == RpcTarget.Others && view == this))
                {
                    continue;
                }

                foreach (var behaviour in view.GetComponents<MonoBehaviour>())
                {
                    var method = behaviour.GetType().GetMethod(methodName);
                    if (method != null && method.IsDefined(typeof(PunRPC)))
                    {
                        method.Invoke(behaviour, parameters);
                    }
                }
            }
        }
    }
}
