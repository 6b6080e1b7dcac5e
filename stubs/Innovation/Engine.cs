// Stand-in for the Innovation tutorial engine's Engine (outside code that can't be had): the
// static service registry and screen list the game calls. Update and Draw are never called.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Innovation
{
    public static class Engine
    {
        public static Game Game { get; private set; }
        public static GraphicsDeviceManager Graphics { get; private set; }
        public static ServiceContainer Services { get; private set; }
        public static List<object> GameScreens { get; private set; }

        public static void SetupEngine(GraphicsDeviceManager graphics, Game game)
        {
            Graphics = graphics;
            Game = game;
            Services = new ServiceContainer();
            GameScreens = new List<object>();
        }
    }

    public class ServiceContainer
    {
        readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public void AddService(Type type, object service)
        {
            services[type] = service;
        }

        public T GetService<T>()
        {
            object service;
            return services.TryGetValue(typeof(T), out service) ? (T)service : default(T);
        }

        public void RemoveService(Type type)
        {
            services.Remove(type);
        }
    }
}
