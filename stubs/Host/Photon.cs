// Stand-in for Photon PUN and Photon Voice. There is no network here: a room is one machine
// whose local player the host names, and an RPC to All runs at once on this machine.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber;

        public bool IsLocal => Photon.Pun.PhotonNetwork.LocalPlayer == this;

        public bool IsMasterClient => Photon.Pun.PhotonNetwork.MasterClient == this;
    }
}

namespace Photon.Pun
{
    /// <summary>The room as the host sets it up: which player is this machine and which is master.</summary>
    public static class PhotonNetwork
    {
        public static Player LocalPlayer;
        public static Player MasterClient;

        public static bool IsMasterClient => LocalPlayer != null && LocalPlayer == MasterClient;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public enum RpcTarget
    {
        All,
        Others,
        MasterClient
    }

    public struct PhotonMessageInfo
    {
        public Player Sender;
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        // Null for a view that no remote player owns, which this machine counts as its own.
        public Player Owner;

        // The room's views by ID: a view registers when it wakes and leaves when it is destroyed.
        // A view that wakes with an ID already taken replaces the one registered under it.
        private static readonly Dictionary<int, PhotonView> Registered = new Dictionary<int, PhotonView>();

        public bool IsMine => Owner == null || Owner.IsLocal;

        public static PhotonView Find(int viewID) => Registered.TryGetValue(viewID, out PhotonView view) ? view : null;

        private void Awake()
        {
            if (Registered.TryGetValue(ViewID, out PhotonView taken) && taken != this)
            {
                Debug.LogError($"[PhotonView] view ID {ViewID} of '{taken.name}' is taken over by '{name}'.");
            }
            Registered[ViewID] = this;
        }

        private void OnDestroy()
        {
            if (Registered.TryGetValue(ViewID, out PhotonView view) && view == this)
            {
                Registered.Remove(ViewID);
            }
        }

        /// <summary>
        /// Runs the [PunRPC] method of that name on this view's object, with a PhotonMessageInfo
        /// naming this machine's player appended where the method takes one. A name or argument
        /// list that fits no method is an error.
        /// </summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.Others || (target == RpcTarget.MasterClient && !PhotonNetwork.IsMasterClient))
            {
                return;
            }
            var info = new PhotonMessageInfo { Sender = PhotonNetwork.LocalPlayer };
            foreach (Component c in gameObject.components.ToArray())
            {
                if (c is not MonoBehaviour behaviour)
                {
                    continue;
                }
                for (Type t = behaviour.GetType(); t != null; t = t.BaseType)
                {
                    foreach (MethodInfo method in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object[] args = method.Name == methodName && method.IsDefined(typeof(PunRPC)) ? Fit(method.GetParameters(), parameters, info) : null;
                        if (args == null)
                        {
                            continue;
                        }
                        try
                        {
                            method.Invoke(behaviour, args);
                        }
                        catch (TargetInvocationException e)
                        {
                            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                        }
                        return;
                    }
                }
            }
            throw new MissingMethodException($"PhotonView {ViewID}: no [PunRPC] {methodName} fits {parameters.Length} argument(s).");
        }

        private static object[] Fit(ParameterInfo[] ps, object[] given, PhotonMessageInfo info)
        {
            bool withInfo = ps.Length == given.Length + 1 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo);
            if (ps.Length != given.Length && !withInfo)
            {
                return null;
            }
            var args = new object[ps.Length];
            for (int i = 0; i < given.Length; i++)
            {
                Type p = ps[i].ParameterType;
                if (given[i] == null ? p.IsValueType : !p.IsInstanceOfType(given[i]))
                {
                    return null;
                }
                args[i] = given[i];
            }
            if (withInfo)
            {
                args[ps.Length - 1] = info;
            }
            return args;
        }
    }
}

namespace Photon.Voice
{
    /// <summary>A local voice stream: the recorder pushes each captured frame through it.</summary>
    public class LocalVoiceFramed<T>
    {
        // With no network here a frame goes no further.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PushDataAsync(T[] buf)
        {
            if (buf == null)
            {
                throw new ArgumentNullException(nameof(buf));
            }
        }
    }
}
