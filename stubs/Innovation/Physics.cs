// Stand-in for the Innovation tutorial engine's physics classes (outside code that can't be had):
// Physics wraps a JigLibX world; PhysicsActor, BoxObject, SphereObject, carObject and Terrain
// create their bodies and skins in the current world, as the game calls them.
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JigLibX.Collision;
using JigLibX.Geometry;
using JigLibX.Physics;
using JigLibX.Vehicles;

namespace Innovation
{
    public class Physics
    {
        public PhysicsSystem PhysicsSystem { get; private set; }

        public Physics()
        {
            PhysicsSystem = new PhysicsSystem();
        }
    }

    public abstract class PhysicsObject
    {
        public Body Body { get; protected set; }
        public CollisionSkin CollisionSkin { get; protected set; }

        /// <summary>Creates the body and its one-shape skin in the current world.</summary>
        protected void Create(Primitive shape, Vector3 position, Matrix orientation, float mass)
        {
            Body = new Body();
            CollisionSkin = new CollisionSkin(Body);
            CollisionSkin.AddPrimitive(shape);
            Body.CollisionSkin = CollisionSkin;
            Body.Position = position;
            Body.Orientation = orientation;
            Mass = mass;
            PhysicsSystem world = PhysicsSystem.CurrentPhysicsSystem;
            world.AddBody(Body);
            world.CollisionSystem.AddCollisionSkin(CollisionSkin);
        }

        public float Mass
        {
            set { Body.SetMassAndInertia(value, CollisionSkin.primitives[0].Inertia(value)); }
        }
    }

    public class BoxObject : PhysicsObject
    {
        /// <summary>rotation holds yaw (Y), pitch (X) and roll (Z) in radians.</summary>
        public BoxObject(Vector3 sideLengths, Vector3 position, Vector3 rotation)
        {
            Create(new Box(sideLengths), position, Matrix.CreateFromYawPitchRoll(rotation.Y, rotation.X, rotation.Z), 1);
        }
    }

    public class SphereObject : PhysicsObject
    {
        public SphereObject(float radius, Vector3 position, Vector3 rotation)
        {
            Create(new Sphere(radius), position, Matrix.CreateFromYawPitchRoll(rotation.Y, rotation.X, rotation.Z), 1);
        }
    }

    /// <summary>A buggy: a 4 x 0.8 x 2.2 chassis box of mass 100 on a JigLibX car.</summary>
    public class carObject : PhysicsObject
    {
        public Car Car { get; private set; }

        public carObject(bool fwDrive, bool rwDrive, float maxSteerAngle, float steerRate, float wheelSideFriction,
            float wheelFwdFriction, float wheelTravel, float wheelRadius, float wheelZOffset, float wheelRestingFrac,
            float wheelDampingFrac, int wheelNumRays, float driveTorque, float gravity)
        {
            Create(new Box(new Vector3(4f, 0.8f, 2.2f)), Vector3.Zero, Matrix.Identity, 100);
            // maxSteerAngle, steerRate, wheelZOffset and wheelNumRays are not passed on here,
            // though the JigLibX Car constructor takes them, so in this stub they change nothing.
            Car = new Car(fwDrive, rwDrive, wheelSideFriction, wheelFwdFriction, wheelTravel, wheelRadius,
                wheelRestingFrac, wheelDampingFrac, driveTorque, gravity, Body);
        }
    }

    public class PhysicsActor : IDisposable
    {
        public PhysicsObject PhysicsObject { get; private set; }
        public Controller theController { get; set; }

        /// <summary>
        /// The model is neither kept nor drawn here, unlike the engine's actor, which draws it.
        /// </summary>
        public PhysicsActor(Model model, PhysicsObject physicsObject)
        {
            PhysicsObject = physicsObject;
        }

        public Vector3 Position
        {
            get { return PhysicsObject.Body.Position; }
            set { PhysicsObject.Body.Position = value; }
        }

        public void Dispose()
        {
            theController = null;
        }
    }

    /// <summary>The ground: an immovable body with a heightmap skin of ID 2.</summary>
    public class Terrain
    {
        public float[,] heightData;
        public HeightmapObject heightMapObject;
        public Heightmap heightMapInfo;
        public TerrainComponent TerrainObject;

        public Terrain(float[,] heightData, Texture2D texture)
        {
            this.heightData = heightData;
            heightMapInfo = new Heightmap(heightData, null);
            heightMapObject = new HeightmapObject(heightMapInfo);
            TerrainObject = new TerrainComponent { Body = heightMapObject.Body };
        }
    }

    public class HeightmapObject : PhysicsObject
    {
        public Heightmap info;

        public HeightmapObject(Heightmap info)
        {
            this.info = info;
            Create(info, Vector3.Zero, Matrix.Identity, 1);
            Body.Immovable = true;
            CollisionSkin.ID = 2;
        }

        public new Body Body { get { return base.Body; } set { base.Body = value; } }
        public new CollisionSkin CollisionSkin { get { return base.CollisionSkin; } set { base.CollisionSkin = value; } }
    }

    public class TerrainComponent
    {
        public Body Body;
        public bool Enabled = true;

        public void DisableComponent()
        {
            Enabled = false;
        }
    }
}
