using System;
using Photon.Pun;
using UnityEngine;
using Xunit;

// The stand-in world is static: the tests run one at a time, and each destroys what it made.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class World : IDisposable
{
    public void Dispose()
    {
        foreach (var behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
        {
            UnityEngine.Object.Destroy(behaviour.gameObject);
        }

        GameManager.multiplayer = false;
        PhotonNetwork.IsMasterClient = true;
        GameDirector.instance = new GameDirector();
    }
}
