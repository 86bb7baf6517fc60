// Stand-in for the Unity engine and its Entities package: only the members the mod and the game's types call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public record WaitForSeconds(float Seconds);
}

namespace Unity.Entities
{
    public readonly record struct Entity(int Index)
    {
        public static Entity Null => default;
    }

    public class EntityManager
    {
        private readonly Dictionary<(Entity, Type), object> components = new();
        private int lastIndex;

        /// <summary>
        /// Stores the given component values, unlike Unity, whose CreateEntity takes component
        /// types and starts them at defaults.
        /// </summary>
        public Entity CreateEntity(params object[] data)
        {
            var entity = new Entity(++lastIndex);
            foreach (var component in data)
            {
                components[(entity, component.GetType())] = component;
            }
            return entity;
        }

        public bool HasComponent<T>(Entity entity) => components.ContainsKey((entity, typeof(T)));

        public T GetComponentData<T>(Entity entity) => (T)components[(entity, typeof(T))];

        public void SetComponentData<T>(Entity entity, T data) where T : struct => components[(entity, typeof(T))] = data;
    }
}
