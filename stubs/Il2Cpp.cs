// Stand-in for the game's own types: the player model spawns its entity with both collectors.
using System.Runtime.CompilerServices;
using Unity.Entities;

namespace Il2Cpp
{
    public struct PickupCollectorComponent
    {
        public float radius;
    }

    public struct XPCollectorComponent
    {
        public float radius;
    }

    public class PlayerModelECS
    {
        public Entity _entity;
        public EntityManager _entityManager = new();

        // Not inlined, so the Harmony postfix on Init always runs.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init()
        {
            _entity = _entityManager.CreateEntity(new PickupCollectorComponent { radius = 2f }, new XPCollectorComponent { radius = 2f });
        }
    }
}
