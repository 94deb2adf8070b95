// Stand-in for the game's ZNetView (ties a GameObject to its ZDO), written from the plug-in's calls.
// A live object's view creates a ZDO owned by this session (prefab hash from its name without "(Clone)",
// its position), or adopts the ZDO ZNetScene made it for. A prefab template's view never gets a ZDO.
// Object RPCs registered here run on the owner (or a named peer, or everybody) through ZNet.

using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    // Set by ZNetScene while it instantiates the object of an existing ZDO.
    internal static ZDO s_initZDO;

    public ZDO m_zdo;

    // Instantiate copies fields shallowly, so both are tied to the instance they were made for.
    private int m_initFor;
    private Dictionary<string, Action<long, ZPackage>> m_functions;
    private int m_functionsFor;

    private void Awake()
    {
        Init();
    }

    // Runs once per live instance, whichever of its components asks first.
    private void Init()
    {
        if (m_initFor == GetInstanceID() || gameObject.IsPrefab) return;
        m_initFor = GetInstanceID();
        m_zdo = null;
        if (s_initZDO != null)
        {
            m_zdo = s_initZDO;
            s_initZDO = null;
        }
        else if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, PrefabName(gameObject.name).GetStableHashCode());
        }
        if (m_zdo == null) return;
        ZNetScene.instance?.AddInstance(m_zdo, this);
        if (!m_zdo.IsOwner()) transform.position = m_zdo.GetPosition();
    }

    private static string PrefabName(string name)
    {
        while (name.EndsWith("(Clone)")) name = name.Substring(0, name.Length - "(Clone)".Length).TrimEnd();
        return name;
    }

    private void Update()
    {
        if (!IsValid()) return;
        if (m_zdo.IsOwner()) m_zdo.SetPosition(transform.position);
        else transform.position = m_zdo.GetPosition();
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo, this);
        m_zdo = null;
    }

    // The owner's ZDO carries the object's current position.
    public ZDO GetZDO()
    {
        Init();
        if (m_zdo != null && m_zdo.IsValid() && m_zdo.IsOwner()) m_zdo.SetPosition(transform.position);
        return m_zdo;
    }

    public bool IsValid() => GetZDO() != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid() && !m_zdo.IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    // Unhooks the ZDO before ZNetScene destroys it with the object.
    internal void ResetZDO()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo, this);
        m_zdo = null;
    }

    private Dictionary<string, Action<long, ZPackage>> Functions()
    {
        if (m_functionsFor != GetInstanceID() || m_functions == null)
        {
            m_functions = new Dictionary<string, Action<long, ZPackage>>();
            m_functionsFor = GetInstanceID();
        }
        return m_functions;
    }

    /// <summary>A call without arguments; the handler gets the caller's session id.</summary>
    public void Register(string name, Action<long> f)
    {
        Functions()[name] = (sender, args) => f(sender);
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        Functions()[name] = (sender, args) => f(sender, (T)args.ReadObject(typeof(T)));
    }

    /// <summary>Runs the call on the ZDO's owner.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) return;
        InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    /// <summary>Runs the call on the peer with this session id, or on everybody (Everybody).</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid() || ZNet.instance == null) return;
        ZNet.instance.RouteRPC(targetID, m_zdo.m_uid, method, ZPackage.Pack(parameters));
    }

    internal void HandleRPC(string method, long sender, ZPackage args)
    {
        if (Functions().TryGetValue(method, out Action<long, ZPackage> f)) f(sender, args);
    }
}
