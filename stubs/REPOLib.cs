// Small working replacement for REPOLib, which can't be had here: it keeps each registered enemy's
// content where the host reads it and gives the setup a PrefabRef for each spawn object.
using System.Collections.Generic;
using REPOLib.Objects.Sdk;
using UnityEngine;

namespace REPOLib.Objects.Sdk
{
    public class EnemyContent : ScriptableObject
    {
        private EnemySetup _setup;

        private List<GameObject> _spawnObjects = new();

        public EnemySetup Setup => _setup;

        public IReadOnlyList<GameObject> SpawnObjects => _spawnObjects;
    }
}

namespace REPOLib.Modules
{
    public static class Enemies
    {
        public static readonly List<EnemyContent> RegisteredEnemies = new();

        public static void RegisterEnemy(EnemyContent enemyContent)
        {
            foreach (var prefab in enemyContent.SpawnObjects)
            {
                enemyContent.Setup.spawnObjects.Add(new PrefabRef { Prefab = prefab });
            }

            RegisteredEnemies.Add(enemyContent);
        }
    }
}
