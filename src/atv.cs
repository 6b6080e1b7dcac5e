/*
 * Runs one racing buggy: a JigLibX car body for physics, a bone-animated model and rider avatar
 * for drawing, and AI or gamepad driving on a loop of track checkpoints. The constructor builds
 * the physics car, registers the collision callback and writes this buggy's bone transforms into
 * column ourIndex of the shared OurContent.boneTransforms table; setGame then assigns per-bone
 * colours. Load must run before any update or draw, because it places the buggy on
 * OurContent.OldTerrain.floor, fetches the camera, builds the avatar pose array and starts the
 * timers. From then on, a 50 ms timer runs UpdateStates for checkpoints, laps, placing, landings
 * and dust. Each frame, Update handles engine sound, death, AI driving and bone animation, and
 * doPhysics or doPhysics2 steer the body and cap its speed. theStates, hopTracker and theObjects
 * are shared by the timer callbacks, the frame update and handleCollisionDetection, which turns
 * collidee ID ranges into damage, bonuses and penalties.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using Innovation;
using JigLibX.Physics;
using JigLibX.Collision;
using JigLibX.Geometry;
using JigLibX.Vehicles;
#endregion

namespace Xbox360Game1
{
    /// <summary>
    /// A racing buggy driven either by the player or by the computer.
    /// </summary>
    public class Atv : GameObject
    {
        #region Constant
        /// <summary>
        /// Ceiling that maxVelocity is eased toward in doPhysics and doPhysics2. Buggy 0 approaches
        /// 40 itself; every other buggy approaches 40 minus a difficulty and index penalty. For
        /// example, with difficulty 1, numBuggy 4 and ourIndex 2, the target is 40 - ((4 - 2) + 4 -
        /// 2 + 1) = 35.
        /// </summary>
        private const int maxVV = 40;
        #endregion

        #region Misc
        #region ColorData
        /// <summary>
        /// Render settings for one model bone, indexed by bone index. Draw passes theColor as
        /// xColor, xTex as xTex, and draw as the yess parameter of the bump-map effect.
        /// </summary>
        public struct ColorData
        {
            public Vector3 theColor;
            public float xTex;
            public bool draw;
        }
        #endregion

        #region VertPosTexNormTan
        /// <summary>
        /// Vertex of 14 floats: position (3), texture coordinates (2), normal (3), tangent (3) and
        /// binormal (3). The byte offsets in the static declaration must stay in step with this
        /// field order.
        /// </summary>
        public struct VertPosTexNormTan : IVertexType
        {
            public Vector3 Position;
            public Vector2 TexCoords;
            public Vector3 Normal;
            public Vector3 Tangent;
            public Vector3 Binormal;

            /// <summary>
            /// 14 floats of 4 bytes each give 56 bytes. That equals the last element's offset of 44
            /// plus its 12 bytes, so the elements are packed with no gaps.
            /// </summary>
            public static readonly int SizeInBytes = 14 * sizeof(float);
            public static readonly VertexDeclaration VertexDeclaration;

            public VertPosTexNormTan(Vector3 Position, Vector2 TexCoords, Vector3 Normal, Vector3 Tangent, Vector3 Binormal)
            {
                this.Position = Position;
                this.TexCoords = TexCoords;
                this.Normal = Normal;
                this.Tangent = Tangent;
                this.Binormal = Binormal;
            }

            /// <summary>
            /// Explicit interface member that hands the graphics device the shared static layout,
            /// so every vertex of this type reports the same declaration.
            /// </summary>
            VertexDeclaration IVertexType.VertexDeclaration
            {
                get { return VertexDeclaration; }
            }

            /// <summary>
            /// Runs once before the type is first used. Offsets are counted in floats, so 3, 5, 8
            /// and 11 floats give byte offsets 12, 20, 32 and 44.
            /// </summary>
            static VertPosTexNormTan()
            {
                VertPosTexNormTan.VertexDeclaration = new VertexDeclaration(new VertexElement[]{
                    new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
                    new VertexElement(sizeof(float) * 3, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
                    new VertexElement(sizeof(float) * 5, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
                    new VertexElement(sizeof(float) * 8, VertexElementFormat.Vector3, VertexElementUsage.Tangent, 0),
                    new VertexElement(sizeof(float) * 11, VertexElementFormat.Vector3, VertexElementUsage.Binormal, 0)});
            }
        }
        #endregion

        #region Hopper
        /// <summary>
        /// Timing and hop/steering state for one buggy. totalTime adds up elapsed milliseconds in
        /// Update; hoptime1/hoptime2 bracket an airborne hop and laptime1/laptime2 bracket a lap.
        /// forward and theBurnout are multipliers, applied to drive power and to wheel, rubber and
        /// yaw motion.
        /// </summary>
        public struct Hopper
        {
            public float totalTime;
            public float hoptime1;
            public float hoptime2;
            public float laptime1;
            public float laptime2;
            public int object1;
            public int object2;
            public float timeJump;
            public Vector3 timeRot;
            public Vector3 destPosition;
            public Vector3 finalPos;
            public bool isHop;
            public float adist;
            public Vector3 jumpV;
            public float steer;
            public float straight;
            public float forward;
            public bool burnout;
            public float theBurnout;
            public float destination;
            public Vector3 rotation;

            /// <summary>
            /// Every field except totalTime starts neutral. forward and theBurnout start at 1
            /// rather than 0 because a 0 would zero AI throttle and wheel animation.
            /// </summary>
            public Hopper(float tt)
            {
                totalTime = tt;
                hoptime1 = 0f;
                hoptime2 = 0f;
                laptime1 = 0f;
                laptime2 = 0f;
                object1 = 0;
                object2 = 0;
                timeJump = 0f;
                timeRot = Vector3.Zero;
                destPosition = Vector3.Zero;
                finalPos = Vector3.Zero;
                isHop = false;
                adist = 0f;
                jumpV = Vector3.Zero;
                steer = 0f;
                straight = 0f;
                forward = 1f;
                burnout = false;
                theBurnout = 1f;
                destination = 0f;
                rotation = Vector3.Zero;
            }

        }
        #endregion

        #region ObjectTracker
        /// <summary>
        /// Track-following state. positionIndex indexes OurContent.OldTerrain.floor as the next
        /// checkpoint, and location is that checkpoint's point (plus theOff for AI drivers). theOff
        /// is a sideways offset used for passing, and closestBuggy is an index into ourGameObjects.
        /// </summary>
        public struct ObjectTracker
        {
            public int closestBuggy;
            public Vector3 location;
            public Vector3 theOff;
            public int positionIndex;

            /// <summary>
            /// closestBuggy and positionIndex start at 1. Load and UpdateStates overwrite them with
            /// real values.
            /// </summary>
            public ObjectTracker(float tt)
            {
                closestBuggy = 1;
                location = Vector3.Zero;
                theOff = Vector3.Zero;
                positionIndex = 1;
            }
        }
        #endregion

        #region States
        /// <summary>
        /// Per-buggy flags and measures. start then running mark the two steps of the engine-start
        /// sequence. The currentG/previousG pair (on ground) and the currentA/previousA pair
        /// (throttle above 0.05) detect edges between UpdateStates ticks. colV is rumble strength,
        /// acc is twice the applied throttle, and lapIndex counts laps from 1.
        /// </summary>
        public struct States
        {
            public bool start;
            public bool running;
            public bool autodrive;
            public bool userDrive;
            public bool currentG;
            public bool previousG;
            public bool currentA;
            public bool previousA;
            public int ts;
            public float colV;
            public float acc;
            public float accc;
            public float dirtLen;
            public float drivePower;
            public long theH;
            public int lapIndex;

            /// <summary>
            /// The edge pairs start true. Being on the ground or throttling at the first tick
            /// therefore does not count as a landing or a fresh throttle press.
            /// </summary>
            public States(float tt)
            {
                start = false;
                running = false;
                autodrive = false;
                userDrive = false;
                currentG = true;
                previousG = true;
                currentA = true;
                previousA = true;
                ts = 1;
                colV = 0f;
                acc = 0f;
                accc = 0f;
                dirtLen = 0f;
                drivePower = tt;
                theH = 0;
                lapIndex = 1;
            }
        }
        #endregion
        #endregion

        #region Fields
        /// <summary>
        /// Race progress, set as lapIndex * floorLength + positionIndex in UpdateStates and
        /// compared across buggies to rank them. leadPosition is the resulting 1-based place.
        /// </summary>
        public int gamePosition = 0;
        public int leadPosition = 0;
        /// <summary>
        /// Replaced in the constructor by the length of the shared checkpoint array. Every modulo
        /// wrap of positionIndex uses it.
        /// </summary>
        private int floorLength = 4;
        /// <summary>
        /// Bone index of the mesh Draw renders with the PointLight4 technique and the
        /// OurContent.carMenu texture.
        /// </summary>
        private int screen = 0;
        /// <summary>
        /// Speed limit for throttle (see Accelerate) and for the on-ground velocity clamp. Load
        /// lowers it for some buggies, and the physics methods ease it toward maxVV.
        /// </summary>
        public float maxVelocity = 62.0f;
        /// <summary>
        /// Message callback. id is the buggy index; lap is -1 for plain messages or the finished
        /// lap number on the final lap. In this class each message is sent right after a "kill"
        /// message with the same id.
        /// </summary>
        public delegate void Warning(int id, int lap, string message);
        public Atv.Warning warning;

        private Matrix initOrientation;
        private Matrix Orientation3 = Matrix.Identity;
        private Avatar avatar;
        /// <summary>
        /// Avatar bone transforms that Load captures and bends into a seated pose. head, leftArm
        /// and rightArm keep the base matrices that UpdateMatrices re-rotates by Steer each frame.
        /// </summary>
        private Matrix[] tb;
        private Matrix head;
        private Matrix leftArm;
        private Matrix rightArm;

        /// <summary>
        /// Moves by 0.03 per frame toward 0 or toward PiOver2, depending on the sign of dir. Button
        /// 5 in HandleInput flips dir.
        /// </summary>
        public float inc = MathHelper.PiOver2;
        public float height = 0f;
        public Vector3 heightNormal = Vector3.Up;
        public float dir = 1f;
        /// <summary>
        /// At most one fire emitter exists at a time. CreateFire only builds one while this is
        /// null, and KillFire removes it and sets it back to null.
        /// </summary>
        private FireEmitterBase fireEffect = null;

        private Vector3 newV;

        /// <summary>
        /// One entry per model bone. Buggies after the first copy their base colours from buggy 0's
        /// array in setGame, so buggy 0 must be set up first.
        /// </summary>
        public ColorData[] theColors;
        private Color color1;
        private Color color2;
        private Color color3;
        private Color color4;
        private Color color5;
        private Color color6;
        private Color color7;
        /// <summary>
        /// Sun colour with alpha 1. Draw adds it to white for the point-light colour.
        /// </summary>
        private Vector4 sun2;
        public Atv.Hopper hopTracker;
        public Atv.ObjectTracker theObjects;
        public Atv.States theStates;

        private SmokePlumeParticleSystem exaust;
        private ExplosionParticleSystem explode;
        public ParticleSystem dustG;

        /// <summary>
        /// Written by RandomPointOnCircle with the unrotated local point. CreateFire reads this
        /// field, not that method's return value.
        /// </summary>
        private Vector3 pointLocation;

        //burnout
        public float skv;
        public float skv2;
        public float skvold;
        public float skv2old;

        /// <summary>
        /// Both are 2. They are passed to the car at construction and written back onto all four
        /// wheels at hop takeoff and at each fresh throttle press.
        /// </summary>
        private float sideFriction;
        private float fwdFriction;

        /// <summary>
        /// True when that wheel was on the floor at the last UpdateStates tick. prepareDirt
        /// rebuilds a wheel's dirt matrix only while its flag is true, so a lifted wheel keeps its
        /// last matrix.
        /// </summary>
        public bool w0 = true;
        public bool w1 = true;
        public bool w2 = true;
        public bool w3 = true;

        /// <summary>
        /// Each UpdateStates tick lowers these by clamp(|acc|, 0.01, 0.4) * 0.015, which is 0.006
        /// at full throttle. On the floor, a value below 0.5 jumps back to 0.9; off the floor, the
        /// value is held within [0, 0.5].
        /// </summary>
        public float incr = 0.4f;
        public float incr2 = 0.4f;
        public float incr3 = 0.4f;
        public float incr4 = 0.4f;

        public Vector3 oldTankPosition = Vector3.Zero;
        public Vector3 oldTrackPosition = Vector3.Zero;
        public Vector3 newTrackPosition = Vector3.Zero;
        public Vector3 oldTrackOrientation = Vector3.Zero;

        public Vector3 oldTrackPosition2 = Vector3.Zero;
        public Vector3 newTrackPosition2 = Vector3.Zero;
        public Vector3 oldTrackOrientation2 = Vector3.Zero;

        public Vector3 oldTrackPosition3 = Vector3.Zero;
        public Vector3 newTrackPosition3 = Vector3.Zero;
        public Vector3 oldTrackOrientation3 = Vector3.Zero;

        /// <summary>
        /// World matrices for the four per-wheel dirt quads built in prepareDirt: theWorld for
        /// wheel 3, theWorld2 for wheel 1, theWorld3 for wheel 2 and theWorld4 for wheel 0.
        /// </summary>
        public Matrix theWorld;
        public Matrix theWorld2;
        public Matrix theWorld3;
        public Matrix theWorld4;

        private Cue startSound;
        private Cue engineSound;

        private Effect trackEffect;
        public carObject theCar;

        /// <summary>
        /// fireT turns itself off 10 s after CreateFire. deadT revives the buggy after 3 s.
        /// hopdelay re-arms hopping 200 ms after a landing. UpdateStatesT drives UpdateStates every
        /// 50 ms.
        /// </summary>
        public Timer3 fireT;
        private Timer3 UpdateStatesT;
        private Timer3 deadT;
        private Timer3 hopdelay;

        #region Transforms
        /// <summary>
        /// Value for the engine cue's Pitch variable. It is eased 5% per frame toward the
        /// speed-based target while alive and set to 1 when dead.
        /// </summary>
        private float pitch = 0;
        /// <summary>
        /// Rest-pose bone transforms, captured once in the constructor. UpdateMatrices composes
        /// each frame's rotation from these, so rotations never build up across frames.
        /// </summary>
        private Matrix speaker1Transform = Matrix.Identity;
        private Matrix speaker2Transform = Matrix.Identity;
        private Matrix steeringTransform = Matrix.Identity;
        private Matrix laptopTransform = Matrix.Identity;
        private Matrix upperTransform = Matrix.Identity;
        private Matrix upper2Transform = Matrix.Identity;
        private Matrix springTransform = Matrix.Identity;
        private Matrix spring2Transform = Matrix.Identity;
        private Matrix lowerTransform = Matrix.Identity;
        private Matrix lower2Transform = Matrix.Identity;
        private Matrix rearTransform = Matrix.Identity;
        private Matrix rear2Transform = Matrix.Identity;
        private Matrix rearspringTransform = Matrix.Identity;
        private Matrix rearspring2Transform = Matrix.Identity;
        private Matrix lowerspringTransform = Matrix.Identity;
        private Matrix lowerspring2Transform = Matrix.Identity;
        private Matrix topspringTransform = Matrix.Identity;
        private Matrix topspring2Transform = Matrix.Identity;
        private Matrix wheelTransform = Matrix.Identity;
        private Matrix wheel2Transform = Matrix.Identity;
        private Matrix wheel3Transform = Matrix.Identity;
        private Matrix wheel4Transform = Matrix.Identity;
        private Matrix rubberTransform = Matrix.Identity;
        private Matrix rubber2Transform = Matrix.Identity;
        private Matrix rubber3Transform = Matrix.Identity;
        private Matrix rubber4Transform = Matrix.Identity;
        private Matrix pivotTransform = Matrix.Identity;
        private Matrix pivot2Transform = Matrix.Identity;
        #endregion

        /// <summary>
        /// Makes the looping engine cue and the "Go! Go! Go!" message happen only once, not again
        /// after each revive.
        /// </summary>
        private bool firstStart = true;
        private bool fix = false;
        /// <summary>
        /// Reset request. resetCar sets it and the physics methods call rrcar, so the buggy is
        /// moved during the physics step rather than inside a timer or input handler.
        /// </summary>
        private bool rcar = false;

        private Matrix wvpS = Matrix.Identity;
        private Matrix worldS = Matrix.Identity;

        public int boneCount = 0;
        public int cls = 0;

        /// <summary>
        /// Eased back toward 1 by 1% per frame in Update.
        /// </summary>
        private float gogo = 1f;

        /// <summary>
        /// ID of the last collision skin touched, written before any other check in
        /// handleCollisionDetection.
        /// </summary>
        public float hit = -1f;
        /// <summary>
        /// Counts contacts with skins in the 100–199 car range. Once it exceeds 10, the next
        /// collision that reaches that check applies damage and resets it.
        /// </summary>
        public float collisionCount;

        private ModelBone speaker1;
        private ModelBone speaker2;
        private ModelBone laptop;
        private ModelBone steering;

        private ModelBone upper;
        private ModelBone upper2;
        private ModelBone rear;
        private ModelBone rear2;
        private ModelBone rearspring;
        private ModelBone rearspring2;

        private ModelBone spring;
        private ModelBone spring2;
        private ModelBone lower;
        private ModelBone lower2;

        private ModelBone lowerspring;
        private ModelBone lowerspring2;

        private ModelBone topspring;
        private ModelBone topspring2;

        private ModelBone pivot;
        private ModelBone pivot2;

        private ModelBone wheel;
        private ModelBone wheel2;
        private ModelBone wheel3;
        private ModelBone wheel4;
        private ModelBone rubber;
        private ModelBone rubber2;
        private ModelBone rubber3;
        private ModelBone rubber4;

        /// <summary>
        /// Copy of the current checkpoint with Y replaced by the buggy's own height, so the 50-unit
        /// test ignores height.
        /// </summary>
        private Vector3 location = Vector3.Zero;
        private bool currentDist = true;
        private bool previousDist = true;

        /// <summary>
        /// Gate on the checkpoint look-ahead loops in UpdateStates. Nothing in this class sets it
        /// false.
        /// </summary>
        private bool onTrack = true;

        /// <summary>
        /// Cleared when a hop button is pressed and set again by the hopdelay timer 200 ms after
        /// the next landing edge, so a held or repeated press cannot chain hops.
        /// </summary>
        private bool canhop = true;

        private Cue beep;
        private bool isbeep = false;

        /// <summary>
        /// Rebuilt each frame in UpdateMatrices from a sun-side camera, and read by DrawShadow.
        /// </summary>
        private Matrix lightsViewProjectionMatrix;
        #endregion

        #region Property
        /// <summary>
        /// Throttle is applied only while racing and below maxVelocity, at half strength; above it
        /// only a release or a brake is applied. accc adds up wheel spin for the burnout animation.
        /// When not racing, the throttle is zeroed and the handbrake set.
        /// </summary>
        public float Accelerate
        {
            get { return theCar.Car.Accelerate; }
            set
            {
                if (OurContent.running && theStates.running)
                {
                    if (Velocity.Length() <= maxVelocity)
                    {
                        theCar.Car.Accelerate = value * .5f;
                        // Sums the throttle as wheel spin: each set of value 1 adds 0.1π ≈ 0.314
                        // rad. During a burnout, UpdateMatrices turns the rubber3 and rubber4
                        // bones by half of this total.
                        theStates.accc += value * MathHelper.Pi * 0.1f;
                    }
                    else
                        theCar.Car.Accelerate = Math.Min(value * .5f, 0f);
                }
                else
                {
                    theCar.Car.Accelerate = 0f;
                    HBrake = 1f;
                }
            }
        }

        /// <summary>
        /// The setter is ignored unless both the global and this buggy's running flags are set, so
        /// the getter then keeps returning the last applied value. Accepted values are halved
        /// before reaching the car.
        /// </summary>
        public float Steer
        {
            get { return theCar.Car.Steer; }
            set
            {
                if (OurContent.running && theStates.running)
                    theCar.Car.Steer = .5f * value;
            }
        }

        /// <summary>
        /// Not gated on running, unlike Accelerate and Steer, so the brake can be set while stopped
        /// or dead.
        /// </summary>
        public float HBrake
        {
            get { return theCar.Car.HBrake; }
            set { theCar.Car.HBrake = value; }
        }
        #endregion

        #region Setup
        /// <summary>
        /// Constructs a new buggy on the given terrain.
        /// </summary>
        /// <param name="heightMap"></param>
        /// <param name="cont"></param>
        /// <param name="game"></param>
        /// <param name="ogo"></param>
        /// <param name="sunDirection"></param>
        /// <param name="sunColor"></param>
        public Atv(ref HeightMapInfo heightMap, ContentManager cont, Game game, ref List<GameObject> ogo, Vector3 sunDirection, Vector3 sunColor)
            : base(game)
        {
            // All three state structs start from their constructors. drivePower stays 0 until
            // Update or the physics setup set it.
            theObjects = new ObjectTracker(0f);
            hopTracker = new Hopper(0f);
            theStates = new States(0f);
            // OurContent.OldTerrain must be loaded before any buggy is built, because the
            // checkpoint count is read here.
            floorLength = OurContent.OldTerrain.floor.Length;

            heightMapInfo = heightMap;
            content = cont;

            sideFriction = 2;
            fwdFriction = 2;
            this.sunDirection = sunDirection;
            this.sunColor = sunColor;
            sun2 = new Vector4(sunColor, 1f);

            ourGameObjects = ogo;
            // ourIndex is the list count at construction, which is the slot this buggy fills if it
            // is appended next. Code elsewhere reads ourGameObjects[0] as buggy 0 and
            // ourGameObjects[i] as buggy i.
            ourIndex = ourGameObjects.Count;
            // The inline labels name each argument's role in carObject. The three trailing
            // arguments are passed as they are.
            theCar = new carObject(true, true, 45f, //maxSteerAngle
                                                    1f,   //maxSteerAngleRate 
                                                sideFriction,   //sideFric
                                                fwdFriction,   //fwdFric
                                                 0.8f,   //softness
                                                 0.7f,   //antiRoll
                                                 -0.2f,    //susptionTravel
                                                 0.2f,   //damping
                                                 .4f,     //strength
                                                 1, 1520, 15);
            theBullet = new PhysicsActor(null, theCar);
            // Every contact this body makes goes through handleCollisionDetection, whose return
            // value is its verdict on that contact.
            theBullet.PhysicsObject.CollisionSkin.callbackFn += new CollisionCallbackFn(handleCollisionDetection);
            initOrientation = Orientation;
            theCar.Car.EnableCar();
            theCar.Car.Chassis.Body.AllowFreezing = false;
            // Skin IDs 100 + index place every buggy in the 100–199 range that
            // handleCollisionDetection treats as cars. The third buggy, for example, gets 102.
            theCar.Car.Chassis.Body.CollisionSkin.ID = 100 + ourGameObjects.Count;
            theCar.Car.HBrake = 0f;

            carModel = content.Load<Model>("Models\\buggy");
            theColors = new ColorData[carModel.Bones.Count];
            boneTransforms = new Matrix[carModel.Bones.Count];
            // Absolute bone transforms are read once here so the shared table gets this buggy's
            // rest pose before the first UpdateMatrices.
            carModel.CopyAbsoluteBoneTransformsTo(boneTransforms);
            boneCount = carModel.Bones.Count;
            // The first buggy allocates the shared table as [bone][buggy] with numBuggy columns.
            // Later buggies only fill their own column, so numBuggy must exceed every buggy's
            // index.
            if (ourGameObjects.Count == 0)
            {
                OurContent.boneTransforms = new Matrix[boneCount][];
                for (int i = 0; i < boneCount; i++)
                {
                    OurContent.boneTransforms[i] = new Matrix[OurContent.numBuggy];
                }
            }
            for (int i = 0; i < boneCount; i++)
            {
                OurContent.boneTransforms[i][ourGameObjects.Count] = boneTransforms[i];
            }
            // Bones are fetched by name and each name must exist in the model. Each transform
            // saved here is the rest pose UpdateMatrices builds on.
            speaker1 = carModel.Bones["Sphere99"];
            speaker1Transform = speaker1.Transform;
            speaker2 = carModel.Bones["Sphere01"];
            speaker2Transform = speaker2.Transform;
            steering = carModel.Bones["steeringwheel"];
            steeringTransform = steering.Transform;
            laptop = carModel.Bones["Box011"];
            laptopTransform = laptop.Transform;
            upper = carModel.Bones["upper001"];
            upperTransform = upper.Transform;
            upper2 = carModel.Bones["upper"];
            upper2Transform = upper2.Transform;
            spring = carModel.Bones["spring001"];
            springTransform = spring.Transform;
            spring2 = carModel.Bones["spring"];
            spring2Transform = spring2.Transform;
            lower = carModel.Bones["lower001"];
            lowerTransform = lower.Transform;
            lower2 = carModel.Bones["lower"];
            lower2Transform = lower2.Transform;
            rear = carModel.Bones["Box004"];
            rearTransform = rear.Transform;
            rear2 = carModel.Bones["Box14"];
            rear2Transform = rear2.Transform;
            rearspring = carModel.Bones["Box006"];
            rearspringTransform = rearspring.Transform;
            rearspring2 = carModel.Bones["Box13"];
            rearspring2Transform = rearspring2.Transform;
            wheel = carModel.Bones["steer001"];
            wheelTransform = wheel.Transform;
            wheel2 = carModel.Bones["steer"];
            wheel2Transform = wheel2.Transform;
            wheel3 = carModel.Bones["rearpivot001"];
            wheel3Transform = wheel3.Transform;
            wheel4 = carModel.Bones["rearpivot02"];
            wheel4Transform = wheel4.Transform;

            // A scale of (1, 1, 1) is the identity, so the rubber rest transforms equal the bones'
            // own transforms.
            Matrix theMatrix = Matrix.CreateScale(new Vector3(1f, 1f, 1f));
            rubber = carModel.Bones["rubber001"];
            rubberTransform = rubber.Transform * theMatrix;
            rubber2 = carModel.Bones["rubber"];
            rubber2Transform = rubber2.Transform * theMatrix;
            rubber3 = carModel.Bones["rubber002"];
            rubber3Transform = rubber3.Transform * theMatrix;
            rubber4 = carModel.Bones["rubber003"];
            rubber4Transform = rubber4.Transform * theMatrix;
            pivot = carModel.Bones["pivot001"];
            pivotTransform = pivot.Transform;
            pivot2 = carModel.Bones["pivot"];
            pivot2Transform = pivot2.Transform;


            lowerspring = carModel.Bones["lowerspring001"];
            lowerspringTransform = lowerspring.Transform;
            lowerspring2 = carModel.Bones["lowerspring"];
            lowerspring2Transform = lowerspring2.Transform;


            topspring = carModel.Bones["topspring001"];
            topspringTransform = topspring.Transform;
            topspring2 = carModel.Bones["topspring"];
            topspring2Transform = topspring2.Transform;
            // Colours and effect parameters are set last, once the bone arrays exist.
            setGame();
        }

        public void setGame()
        {
            // Every bone starts gray, textured (xTex 1) and drawn. The mesh loop below only
            // changes bones that own meshes.
            for (int i = 0; i < carModel.Bones.Count; i++)
            {
                theColors[i].theColor = Color.Gray.ToVector3();
                theColors[i].xTex = 1f;
                theColors[i].draw = true;
            }

            // LightColor is set to full white here. The effect's LightColor parameter itself is
            // set separately below and in Draw.
            LightColor = Vector4.One;

            // Chooses one of four palettes from the profile team plus this buggy's index. For
            // example, team 1 and index 2 give (1 + 2) % 4 = 3, the violet set.
            switch ((profile.currentProfile.team + ourIndex) % 4)
            {
                case 0:
                    color1 = Color.CornflowerBlue;
                    color2 = Color.LightBlue;
                    color3 = Color.LightSeaGreen;
                    color4 = Color.Teal;
                    color5 = Color.LightSteelBlue;
                    // color6 is a 90% black blend tinted by the palette, and color7 is an even mix
                    // of two colours.
                    color6 = new Color(Color.Black.ToVector3() * .90f + Color.CornflowerBlue.ToVector3() * .10f);
                    color7 = new Color(Color.Blue.ToVector3() * .50f + Color.LightBlue.ToVector3() * .50f);
                    break;
                case 1:
                    color1 = Color.PaleTurquoise;
                    color2 = Color.PowderBlue;
                    color3 = Color.Silver;
                    color4 = Color.SeaGreen;
                    color5 = Color.YellowGreen;
                    color6 = new Color(Color.Black.ToVector3() * .90f + Color.Teal.ToVector3() * .10f);
                    color7 = new Color(Color.Teal.ToVector3() * .50f + Color.Gray.ToVector3() * .50f);
                    break;
                case 2:
                    color1 = Color.Honeydew;
                    color2 = Color.Orange;
                    color3 = Color.Yellow;
                    color4 = Color.Sienna;
                    color5 = Color.Goldenrod;
                    color6 = new Color(Color.Black.ToVector3() * .90f + Color.Gold.ToVector3() * .10f);
                    color7 = new Color(Color.Magenta.ToVector3() * .50f + Color.Gold.ToVector3() * .50f);
                    break;
                case 3:
                    color1 = Color.Violet;
                    color2 = Color.Pink;
                    color3 = Color.Fuchsia;
                    color4 = Color.Honeydew;
                    color5 = Color.DarkOrchid;
                    color6 = new Color(Color.Black.ToVector3() * .90f + Color.Orchid.ToVector3() * .10f);
                    color7 = new Color(Color.Gold.ToVector3() * .50f + Color.MistyRose.ToVector3() * .50f);
                    break;
            }
            // bumpmapEffect is the single OurContent effect, so these parameters are shared by
            // every buggy. The last buggy set up leaves its values in place until Draw overwrites
            // the per-part ones.
            Texture2D normalMap = content.Load<Texture2D>("Bumpmaps\\rockNormal");
            bumpmapEffect = OurContent.bumpmapEffect;
            bumpmapEffect.Parameters["xBumpMap"].SetValue(normalMap);
            bumpmapEffect.Parameters["xLightDirection"].SetValue(sunDirection);
            bumpmapEffect.Parameters["LightColor"].SetValue(new Vector4(sunColor * .90f, 1f));
            bumpmapEffect.Parameters["xTex"].SetValue(1);

            foreach (ModelMesh mesh in carModel.Meshes)
            {
                foreach (ModelMeshPart meshPart in mesh.MeshParts)
                {
                    Vector3 theC = Vector3.Zero;
                    // Buggy 0 reads the model's BasicEffect diffuse colour. Later buggies copy
                    // buggy 0's stored colour instead, because buggy 0 swaps every part's effect
                    // for bumpmapEffect below, and a shared model instance would then hold no
                    // BasicEffect.
                    if (ourIndex == 0) theC = ((BasicEffect)meshPart.Effect).DiffuseColor;
                    else theC = ((Atv)ourGameObjects[0]).theColors[mesh.ParentBone.Index].theColor;
                    // Buggy 0's copied colours are already darkened.
                    if (ourIndex == 0 && (mesh.ParentBone.Name == "steering" ||
                        mesh.ParentBone.Name == "Box003"))
                        theC *= 0.35f;
                    // Caps colour length at 0.75 so bright colours are not blown out. For example,
                    // white (1, 1, 1) has length 1.732 and becomes about (0.433, 0.433, 0.433).
                    if (theC.Length() > 0.75f) theC = 0.75f * Vector3.Normalize(theC);
                    meshPart.Effect = bumpmapEffect;
                    // These bones get xTex 0. Later rules only multiply xTex, so it stays 0 even
                    // when a later rule changes their colour.
                    if (mesh.ParentBone.Name.Contains("Boxd") ||
                        mesh.ParentBone.Name.Equals("upper") ||
                        mesh.ParentBone.Name.Equals("upper001") ||
                        mesh.ParentBone.Name.Equals("lower") ||
                        mesh.ParentBone.Name.Equals("lower001") ||
                        mesh.ParentBone.Name.Equals("topspring") ||
                        mesh.ParentBone.Name.Equals("spring") ||
                        mesh.ParentBone.Name.Equals("lowerspring") ||
                        mesh.ParentBone.Name.Equals("topspring001") ||
                        mesh.ParentBone.Name.Equals("spring001") ||
                        mesh.ParentBone.Name.Equals("lowerspring001") ||
                        mesh.ParentBone.Name.Equals("speeddisplay") ||
                        mesh.ParentBone.Name.Equals("Box011") ||
                        mesh.ParentBone.Name.Equals("Spring006") ||
                        mesh.ParentBone.Name.Equals("Spring002") ||
                        mesh.ParentBone.Name.Equals("Box007") ||
                        mesh.ParentBone.Name.Equals("Box003") ||
                        mesh.ParentBone.Name.Equals("rearbumper") ||
                        mesh.ParentBone.Name.Equals("spring") ||
                        mesh.ParentBone.Name.Equals("spring001") ||      
                        mesh.ParentBone.Name.Equals("spring002") ||          
                        mesh.ParentBone.Name.Equals("spring003") ||
                        mesh.ParentBone.Name.Equals("spring004") ||
                        mesh.ParentBone.Name.Equals("engine") ||
                        mesh.ParentBone.Name.Equals("Object003") ||
                        mesh.ParentBone.Name.Equals("Object002") ||
                        mesh.ParentBone.Name.Equals("battery") ||
                        mesh.ParentBone.Name.Equals("top") ||                        
                        mesh.ParentBone.Name.Equals("top") ||
                        mesh.ParentBone.Name.Equals("Object002") ||                        
                        mesh.ParentBone.Name.Equals("Object003") ||
                        mesh.ParentBone.Name.Equals("top001") ||
                        mesh.ParentBone.Name.Equals("pipe") ||
                        mesh.ParentBone.Name.Equals("Cylinder100") ||
                        mesh.ParentBone.Name.Equals("Cylinder99") ||
                        mesh.ParentBone.Name.Equals("Sphere37") ||
                        mesh.ParentBone.Name.Equals("Sphere104") ||
                        mesh.ParentBone.Name.Equals("Tube100") ||
                        mesh.ParentBone.Name.Equals("Tube99") ||
                        mesh.ParentBone.Name.Equals("wheel001") ||
                        mesh.ParentBone.Name.Equals("wheel002") ||
                        mesh.ParentBone.Name.Equals("wheel003") ||
                        mesh.ParentBone.Name.Equals("wheel004")
                        )
                        theColors[mesh.ParentBone.Index].xTex = 0f;
                    // The base colour is written before the name-based overrides below, so when
                    // several rules match, the last one wins. "Box009" matches the frame rule
                    // (color7) and then the upper/lower rule, ending at color2 * 0.75.
                    theColors[mesh.ParentBone.Index].theColor = theC;


                    // Contains, not Equals, so any bone whose name includes "Box011" becomes the
                    // screen; the last such mesh seen wins.
                    if (mesh.ParentBone.Name.Contains("Box011"))
                        screen = mesh.ParentBone.Index;
                    // These bones keep a quarter of their texture weight. "Box008" is later given
                    // the same colour again by the engine rule.
                    if (mesh.ParentBone.Name.Contains("Box010") ||
                        mesh.ParentBone.Name.Contains("Box008"))
                    {
                        theColors[mesh.ParentBone.Index].xTex *= .25f;
                        theColors[mesh.ParentBone.Index].theColor = color5.ToVector3() * .75f;
                    }
                    if (mesh.ParentBone.Name.Contains("frame") ||
                        mesh.ParentBone.Name.Contains("Box009"))
                    {
                        theColors[mesh.ParentBone.Index].xTex *= .50f;
                        theColors[mesh.ParentBone.Index].theColor = color7.ToVector3();
                    }
                    if (mesh.ParentBone.Name.Contains("upper") ||
                        mesh.ParentBone.Name.Contains("lower") ||
                        mesh.ParentBone.Name.Contains("Box009"))
                    {
                        theColors[mesh.ParentBone.Index].theColor = color2.ToVector3() * .75f;
                    }
                    if (mesh.ParentBone.Name.Equals("Box004") ||
                        mesh.ParentBone.Name.Equals("Box014") ||
                        mesh.ParentBone.Name.Equals("Tube100") ||
                        mesh.ParentBone.Name.Equals("Tube99"))
                    {
                        theColors[mesh.ParentBone.Index].theColor = color2.ToVector3() * .75f;
                    }
                    if (mesh.ParentBone.Name.Equals("spring") ||
                        mesh.ParentBone.Name.Equals("spring001") ||
                        mesh.ParentBone.Name.Contains("dash"))
                    {
                        theColors[mesh.ParentBone.Index].theColor = (color1.ToVector3() + color2.ToVector3()) * .75f;
                    }
                    if (mesh.ParentBone.Name.Equals("engine") ||
                        mesh.ParentBone.Name.Contains("Box008"))
                    {
                        theColors[mesh.ParentBone.Index].theColor = color5.ToVector3() * .75f;
                    }

                    if (mesh.ParentBone.Name.Equals("steeringwheel"))
                    {
                        theColors[mesh.ParentBone.Index].theColor = Color.DarkGray.ToVector3();
                    }
                    if (mesh.ParentBone.Name.Equals("main_drive_shaft") ||
                        mesh.ParentBone.Name.Equals("Dune_Buggy:belt") ||
                        mesh.ParentBone.Name.Equals("Spring002") ||
                        mesh.ParentBone.Name.Equals("Spring006") ||
                        mesh.ParentBone.Name.Contains("pipe"))
                    {
                        theColors[mesh.ParentBone.Index].theColor = color3.ToVector3();
                    }
                    if (mesh.ParentBone.Name.Equals("pully") ||
                        mesh.ParentBone.Name.Equals("pully1"))
                    {
                        theColors[mesh.ParentBone.Index].theColor = color2.ToVector3() * .5f;
                    }
                    // Rubber parts get the dark palette colour and lose all texture weight through
                    // the multiply by 0.
                    if (mesh.ParentBone.Name.Contains("rubber"))
                    {
                        theColors[mesh.ParentBone.Index].theColor = color6.ToVector3();
                        theColors[mesh.ParentBone.Index].xTex *= .0f;
                    }
                    if (mesh.ParentBone.Name.Contains("Boxd"))
                        theColors[mesh.ParentBone.Index].theColor = color2.ToVector3() * .75f;
                    // These bones get draw false, which Draw sends as yess = false. Draw still
                    // issues their geometry.
                    if (mesh.ParentBone.Name.Contains("Boxd") ||
                        mesh.ParentBone.Name.Contains("spot") ||
                        mesh.ParentBone.Name.Contains("Cylinder") ||
                        mesh.ParentBone.Name.Contains("Tube") ||
                        mesh.ParentBone.Name.Contains("Box011") ||
                        mesh.ParentBone.Name.Contains("Object03") ||
                        mesh.ParentBone.Name.Contains("Object04") ||
                        mesh.ParentBone.Name.Contains("Object05"))
                    {
                        theColors[mesh.ParentBone.Index].draw = false;
                    }
                }
            }
        }

        public void Load()
        {
            // The beep cue and camera are fetched here rather than in the constructor, so Load
            // must run before Update uses the camera.
            beep = OurContent.soundBank.GetCue("beep");
            camera = Engine.Services.GetService<Camera>();
            theObjects.positionIndex = ourIndex;
        

            // positionIndex starts at ourIndex, so each buggy's first target is the checkpoint
            // matching its own index.
            theObjects.location = (OurContent.OldTerrain.floor[theObjects.positionIndex].theData);


            // All three timers are created disabled. CreateFire, the death and rollover paths, and
            // the landing edge in UpdateStates turn them on.
            fireT = Timer2.TimerGet(10000);
            fireT.Elapsed += new Timer3.ElapsedEventHandler(fireT_Elapsed);
            fireT.Interval = 10000;
            fireT.Enabled = false;
            deadT = Timer2.TimerGet(3000);
            deadT.Elapsed += new Timer3.ElapsedEventHandler(ddT);
            deadT.Interval = 3000;
            deadT.Enabled = false;
            hopdelay = Timer2.TimerGet(200);
            hopdelay.Elapsed += new Timer3.ElapsedEventHandler(ready);
            hopdelay.Interval = 200;
            hopdelay.Enabled = false;

            // The yaw is derived from the segment d = normalize(floor[ourIndex + 1] -
            // floor[ourIndex]), with no wrap, so the floor must have more than ourIndex + 1
            // entries. The angle is the acos of (sign of Right·d) × (Backward·d), minus π/2 signed
            // the same way (a zero sign counts as positive).
            float theA = 0f;
            Vector3 tempPos0 = OurContent.OldTerrain.floor[ourIndex].theData;
            Vector3 tempPos1 = OurContent.OldTerrain.floor[ourIndex + 1].theData;
            if (Math.Sign(Vector3.Dot(Orientation.Right, Vector3.Normalize(tempPos1 - tempPos0))) < 0) theA = -MathHelper.PiOver2;
            else theA = MathHelper.PiOver2;
            Orientation *= Matrix.CreateRotationY((float)Math.Acos((double)Math.Sign(Vector3.Dot(Orientation.Right, Vector3.Normalize(tempPos1 - tempPos0))) * Vector3.Dot(Orientation.Backward, Vector3.Normalize(tempPos1 - tempPos0))) - theA);
            Position = OurContent.OldTerrain.floor[ourIndex].theData;
            // Staggers buggies 3 units either side along Forward: (Count % 2) - 0.5 is -0.5 or
            // +0.5, times 6. The parity is that of the list count when Load runs.
            Position += 6f * Orientation.Forward * ((ourGameObjects.Count%2)-.5f);

            // The height lookup's normal has its Z flipped before use, as everywhere in this
            // class, and the buggy is placed 1 unit above the ground.
            heightMapInfo.GetHeightAndNormal(Position, out height, out heightNormal);
            heightNormal.Z *= -1;
            Position = new Vector3(Position.X, height + 1f, Position.Z);
            // Lowers the speed limit for every buggy when the list count is not 1. For example,
            // difficulty 1, numBuggy 4 and Count 4 give (4 - 2) + 4 - 4 + 1 = 3, so 62 becomes 59.
            if (ourGameObjects.Count != 1) maxVelocity -= (4 - 2 * profile.currentProfile.difficulty) + OurContent.numBuggy - ourGameObjects.Count + 1;
            // Rebuilds an orthonormal frame with Up set to the terrain normal. Right = Forward ×
            // Up and Forward = Up × Right, each normalised, keep the heading while tilting onto
            // the slope.
            Orientation2 = Orientation;
            Orientation2.Up = heightNormal;

            Orientation2.Right = Vector3.Cross(Orientation2.Forward, Orientation2.Up);
            Orientation2.Right = Vector3.Normalize(Orientation2.Right);

            Orientation2.Forward = Vector3.Cross(Orientation2.Up, Orientation2.Right);
            Orientation2.Forward = Vector3.Normalize(Orientation2.Forward);
            Orientation = Orientation2;
            Position2 = Position;
            // Code 1 is none of the animal codes (2, 3, 4, 22) that handleCollisionDetection
            // reacts to on other objects.
            animal = 1;

            theStates.lapIndex = 1;

            // The sand texture and camo bump map are set on a NormalMapping effect that this buggy
            // owns and Unload disposes.
            Texture2D trackTexture = content.Load<Texture2D>("Textures\\sand2");
            Texture2D trackBumpmap = content.Load<Texture2D>("Bumpmaps\\camoBump");
            trackEffect = content.Load<Effect>("Effects\\NormalMapping");
            trackEffect.Parameters["diffuseTexture"].SetValue(trackTexture);
            trackEffect.Parameters["normalTexture"].SetValue(trackBumpmap);
            trackEffect.Parameters["lightDir"].SetValue(-sunDirection);
            trackEffect.Parameters["ambientColor"].SetValue(Color.White.ToVector4() * .25f);
            trackEffect.Parameters["diffuseColor"].SetValue(Color.White.ToVector4() * .50f);
            trackEffect.Parameters["specularColor"].SetValue(Color.White.ToVector4());
            trackEffect.Parameters["alphaFactor"].SetValue(1.0f);

            // Each particle system is added as its own game component. The DrawOrder values 100,
            // 200 and 300 draw smoke, then explosions, then dust.
            exaust = new SmokePlumeParticleSystem(game, content);
            exaust.DrawOrder = 100;
            game.Components.Add(exaust);

            explode = new ExplosionParticleSystem(game, content);
            explode.DrawOrder = 200;
            game.Components.Add(explode);

            dustG = new dust(game, content);
            dustG.DrawOrder = 300;
            game.Components.Add(dustG);

            // Starting sideways offset: the cross of the segment direction with Up, times 8 ×
            // (±0.5) × theA. For ourIndex 1 that is 8 × 0.5 × 1.571 ≈ 6.28 units. UpdateStates
            // later recomputes it without the theA factor, giving ±4.
            theObjects.theOff = Vector3.Cross(Vector3.Normalize(OurContent.OldTerrain.floor[(theObjects.positionIndex + 1) % floorLength].theData - OurContent.OldTerrain.floor[theObjects.positionIndex].theData), Vector3.Up) * 8.0f * ((ourIndex % 2) - .5f) * theA;


            // Buggy 0's rider uses the signed-in gamer's avatar; every other buggy uses a default
            // one.
            if (ourIndex == 0) avatar = new Avatar(profile.gamer);
            else avatar = new Avatar();

            avatar.World = Orientation * Matrix.CreateTranslation(Position);
            // Captures the animation's bone array once. Entries 19, 20 and 22 become the base
            // matrices for head, leftArm and rightArm; entries 2 and 3 are turned -π/2 and entries
            // 6 and 8 are turned π/6 about X once, for a fixed seated pose.
            tb = new Matrix[avatar.Animation.BoneTransforms.Count];
            avatar.Animation.BoneTransforms.CopyTo(tb, 0);
            head = tb[19];
            leftArm = tb[20] * Matrix.CreateRotationX(-MathHelper.PiOver2);
            rightArm = tb[22] * Matrix.CreateRotationX(-MathHelper.PiOver2);
            tb[2] *= Matrix.CreateRotationX(-MathHelper.PiOver2);
            tb[3] *= Matrix.CreateRotationX(-MathHelper.PiOver2);
            tb[6] *= Matrix.CreateRotationX(MathHelper.Pi / 6f);
            tb[8] *= Matrix.CreateRotationX(MathHelper.Pi / 6f);

            // The 50 ms state timer is enabled last, after everything UpdateStates reads has been
            // set.
            UpdateStatesT = Timer2.TimerGet(50);
            UpdateStatesT.Elapsed += new Timer3.ElapsedEventHandler(UpdateStates);
            UpdateStatesT.Interval = 50;
            UpdateStatesT.Enabled = true;
            theObjects.location = Position;
            // Stores the body's placed state after setup, for JigLibX to restore.
            theCar.Body.StoreState();
        }

        public override void Unload()
        {
            // Timers are stopped and released before the fields their callbacks read are set to
            // null below.
            UpdateStatesT.Enabled = false;
            if (UpdateStatesT != null)UpdateStatesT.Dispose();
            UpdateStatesT = null;
            fireT.Enabled = false;
            if (fireT != null) fireT.Dispose();
            fireT.Enabled = false;
            fireT = null;
            deadT.Enabled = false;
            if (deadT != null) deadT.Dispose();
            deadT = null;
            hopdelay.Enabled = false;
            if (hopdelay != null) hopdelay.Dispose();
            hopdelay = null;
            KillFire();
            
            content = null;
            theColors = null;

            // Particle systems are removed from the game's components before being disposed, so
            // the game no longer updates or draws them.
            if (game.Components.Contains(exaust)) game.Components.Remove(exaust);
            if (game.Components.Contains(explode)) game.Components.Remove(explode);
            if (game.Components.Contains(dustG)) game.Components.Remove(dustG);

            if (exaust != null) exaust.Dispose(); exaust = null;
            if (explode != null) explode.Dispose(); explode = null;
            if (dustG != null) dustG.Dispose(); dustG = null;

            warning = null;

            if (startSound != null) startSound.Dispose(); startSound = null;
            if (engineSound != null) engineSound.Dispose(); engineSound = null;

            if (fireEffect != null)
            {
                fireEffect.Unload();
                fireEffect.Dispose();
            }
            fireEffect = null;

            laptop = null;
            speaker1 = null;
            speaker2 = null;
            steering = null;

            wheel = null;
            wheel2 = null;
            rubber = null;
            rubber2 = null;
            rubber3 = null;
            rubber4 = null;
            spring = null;
            spring2 = null;
            pivot = null;
            pivot2 = null;

            lowerspring = null;
            lowerspring2 = null;
            topspring = null;
            topspring2 = null;


            upper = null;
            upper2 = null;
            lower = null;
            lower2 = null;
            lower = null;
            lower2 = null;

            rear = null;
            rear2 = null;
            rearspring = null;
            rearspring2 = null;
            wheel3 = null;
            wheel4 = null;

            theColors = null;
            carModel = null;
            avatar = null;
            theCar = null;

            if (trackEffect != null)trackEffect.Dispose();
            trackEffect = null;

            // The base Unload runs last, after this class has released its own resources.
            base.Unload();
        }
        #endregion

        #region Update and Draw

        /// <summary>
        /// Updates the buggy: engine sound, automatic driving, animation and lighting.
        /// </summary>
        /// <param name="gameTime"></param>
        public override void Update(GameTime gameTime)
        {
            // Milliseconds since start. Lap times and hop air times are differences of this value.
            hopTracker.totalTime += gameTime.ElapsedGameTime.Milliseconds;

            // The engine starts in two steps. The first running frame plays the EngineStart cue
            // and sets start; once that cue has stopped, the looping "cruisen" cue begins, running
            // is set, the lap clocks start and "Go! Go! Go!" is sent once.
            if (OurContent.running)
            {
                // Keeps cls within 0–2.
                if (cls > 2) cls = 0;
                if (!theStates.start && !theStates.running)
                {
                    // The listener sits at the camera with buggy 0's velocity and axes. Right is
                    // passed as Forward because Right is the travel direction in this class.
                    listener.Position = camera.Position;
                    listener.Velocity = ourGameObjects[0].Velocity;
                    listener.Forward = ourGameObjects[0].Orientation.Right;
                    listener.Up = ourGameObjects[0].Orientation.Up;
                    emitter.Position = Position;
                    emitter.Velocity = Velocity;
                    emitter.Forward = Orientation.Right;
                    emitter.Up = Orientation.Up;

                    startSound = OurContent.soundBank.GetCue("EngineStart");
                    startSound.Apply3D(listener, emitter);
                    startSound.Play();
                    theStates.start = true;
                }
                else if (!theStates.running)
                {
                    if (damage < 10f)
                    {
                        if (startSound.IsStopped && firstStart)
                        {
                            listener.Position = camera.Position;
                            listener.Velocity = ourGameObjects[0].Velocity;
                            listener.Forward = ourGameObjects[0].Orientation.Right;
                            listener.Up = ourGameObjects[0].Orientation.Up;
                            emitter.Position = Position;
                            emitter.Velocity = Velocity;
                            emitter.Forward = Orientation.Right;
                            emitter.Up = Orientation.Up;

                            engineSound = OurContent.soundBank.GetCue("cruisen");
                            engineSound.Apply3D(listener, emitter);
                            engineSound.Play();
                            theStates.running = true;
                            hopTracker.laptime1 = hopTracker.totalTime;
                            hopTracker.laptime2 = hopTracker.totalTime;
                            firstStart = false;
                            warning(ourIndex, -1, "Go! Go! Go!");


                        }
                    }
                    else
                    {
                        // With 10 or more damage before running, the engine cue is stopped at once
                        // if it is playing.
                        if (engineSound.IsCreated) if (engineSound.IsPlaying) engineSound.Stop(AudioStopOptions.Immediate);
                    }
                }
            }

            // When damage reaches 10 the buggy dies, and the 3 s reset timer revives it.
            if (damage >= 10f)
            {
                // The deadT check makes this block run once per death. damage goes back to 0 at
                // once, and deadT's handler revives the buggy 3 s later.
                if (!deadT.Enabled)
                {
                    theStates.running = false;
                    alive = false;
                    damage = 0f;
                    deadT.Enabled = true;

                }
            }

            // Only buggy 0 rumbles the pad. colV then decays 25% per frame toward 0, e.g. 1 → 0.75
            // → 0.5625.
            if (ourIndex == 0) GamePad.SetVibration(profile.ourControl, theStates.colV, theStates.colV);
            theStates.colV = MathHelper.Lerp(theStates.colV, 0f, .25f);
            // The smoothed render pose is updated before the bone and world matrices are built
            // from it.
            UpdatePosition();
            UpdateMatrices();

            theStates.userDrive = profile.carIndex == ourIndex;
            if (!theStates.userDrive || theStates.autodrive)
            {
                theStates.drivePower = 1f;
                // AI burnout: if the target lies more than 60° off the heading (its direction
                // dotted with Right is below 0.5) and the car is on the ground, drive power
                // doubles and Burnout runs. Otherwise NoBurnout runs. The zero-vector test avoids
                // normalising a zero vector.
                if (theObjects.location - Position != Vector3.Zero && Vector3.Dot(Vector3.Normalize(theObjects.location - Position), Orientation.Right) < .5f)
                {
                    if (theCar.Car.isOnGround)
                    {
                        theStates.drivePower = 2f;
                        Burnout();
                    }
                }
                else NoBurnout();
                // AI body lean: wheels 0 and 1 take -Steer and wheels 2 and 3 take +Steer, times
                // 0.5 and theBurnout (1, or 2 in a burnout).
                theCar.Car.Wheels[0].extraDisplacement = .5f * -Steer * hopTracker.theBurnout;
                theCar.Car.Wheels[1].extraDisplacement = .5f * -Steer * hopTracker.theBurnout;
                theCar.Car.Wheels[2].extraDisplacement = .5f * Steer * hopTracker.theBurnout;
                theCar.Car.Wheels[3].extraDisplacement = .5f * Steer * hopTracker.theBurnout;
                // hopTracker.forward is left at 1 by the physics methods, so this passes
                // drivePower (1 or 2) through Drive and on to the Accelerate setter.
                Drive(theStates.drivePower * hopTracker.forward);
            }
            gogo = MathHelper.Lerp(gogo, 1f, .01f);

            #region Update Engine
            if (theStates.running)
            {
                listener.Position = camera.Position;
                listener.Velocity = ourGameObjects[0].Velocity;
                listener.Forward = Vector3.Normalize(camera.Target - camera.Position); 
                listener.Up = Vector3.Up; 

                emitter.Position = Position;
                emitter.Velocity = Velocity;
                emitter.Forward = Orientation.Right;
                emitter.Up = Orientation.Up;
                // Pitch eases 5% per frame toward speed minus wheel 0's forward velocity while
                // alive, and is fixed at 1 when dead.
                if (alive)pitch = MathHelper.Lerp(pitch, 1f * -theCar.Car.Wheels[0].fwdVelocity + Velocity.Length(), .05f);
                else pitch = 1f;
                engineSound.SetVariable("Pitch", pitch);
                engineSound.Apply3D(listener, emitter);
            }
            else
            {
                // Going through the setter while not running also sets HBrake; the explicit HBrake
                // line keeps the brake set here regardless.
                Accelerate = 0f;
                HBrake = 1f;
                if (!alive)
                {
                    engineSound.SetVariable("Pitch", 1f);
                    engineSound.Apply3D(listener, emitter);
                }
            }
            #endregion
            prepareDirt();
            // Render world: the model is scaled to 0.025, turned π/2 about Y, placed with the
            // smoothed Orientation2, and lowered 1 unit. UpdateMatrices builds the same matrix.
            world = Matrix.CreateScale(.025f) * Matrix.CreateRotationY(MathHelper.PiOver2) * Orientation2 * Matrix.CreateTranslation(Position2 + Orientation2.Down * 1f);
            // The fire emitter follows the smoothed pose, so flames track the drawn buggy rather
            // than the physics body.
            if (fireEffect != null) 
            {
                fireEffect.ourOffset = Position2;
                fireEffect.myRotation = Orientation2;
            }
            avatar.Renderer.LightDirection = sunDirection;
            // The avatar's light is scaled by the heightmap shade at the truncated X and Z of
            // Position.
            avatar.Renderer.LightColor = 2f*sunColor * heightMapInfo.shade[(int)Position.X, (int)Position.Z];
            avatar.Renderer.AmbientLightColor = Color.White.ToVector3() * .2f * heightMapInfo.shade[(int)Position.X, (int)Position.Z];

            avatar.Animation.Update(gameTime.ElapsedGameTime, true);
            // Looks one second ahead, Position plus Velocity. If that point is off the heightmap,
            // the buggy is queued for reset through rcar.
            if (!heightMapInfo.IsOnHeightmap(Position + 1f * Velocity))
            {
                resetCar();
                warning(ourIndex, -1, "kill");
                warning(ourIndex, -1, "End of the world!");

            }
            base.Update(gameTime);
        }

        public void UpdateMatrices()
        {
            // The avatar's head turns by twice Steer and its arms twist with Steer, always
            // starting from the base matrices so nothing accumulates.
            tb[19] = head * Matrix.CreateRotationY(2f * Steer);
            tb[20] = leftArm * Matrix.CreateRotationX(Steer) * Matrix.CreateRotationY(-Math.Abs(Steer) * .25f);
            tb[22] = rightArm * Matrix.CreateRotationX(-Steer) * Matrix.CreateRotationY(Math.Abs(Steer) * .25f);

            // inc steps 0.03 per frame and stops once past its end. For example, from 1.56 with
            // dir 1 it reaches 1.59, which is past π/2 ≈ 1.571, so it stops there.
            if (dir < 0 && inc > 0 || dir > 0 && inc < MathHelper.PiOver2)
                inc += dir * .03f;


            // The steering-wheel bone turns -π/2 per unit of Steer; the steer bones turn 0.666 rad
            // per unit.
            steering.Transform = steeringTransform * Matrix.CreateRotationZ(Steer * -MathHelper.PiOver4 * 2);
            wheel.Transform = wheelTransform * Matrix.CreateRotationZ(Steer * .666f);
            wheel2.Transform = wheel2Transform * Matrix.CreateRotationZ(Steer * .666f);

            // Rubber bones spin from the wheels' AxisAngle in degrees, halved and converted to
            // radians. A burnout's theBurnout of 2 doubles the spin of rubber and rubber2.
            rubber.Transform = Matrix.CreateRotationZ(-MathHelper.ToRadians(-theCar.Car.Wheels[1].AxisAngle * .5f * hopTracker.theBurnout)) * rubberTransform;
            rubber2.Transform = Matrix.CreateRotationZ(MathHelper.ToRadians(theCar.Car.Wheels[3].AxisAngle * .5f * hopTracker.theBurnout)) * rubber2Transform;
            // In a burnout, rubber3 and rubber4 follow the summed throttle accc instead of wheel
            // rotation, so they spin while the car barely moves.
            if (!hopTracker.burnout)
            {
                rubber3.Transform = Matrix.CreateRotationZ(MathHelper.ToRadians(theCar.Car.Wheels[0].AxisAngle * .5f)) * rubber3Transform;
                rubber4.Transform = Matrix.CreateRotationZ(MathHelper.ToRadians(theCar.Car.Wheels[2].AxisAngle * .5f)) * rubber4Transform;
            }
            else
            {

                rubber3.Transform = Matrix.CreateRotationZ(.5f * theStates.accc) * rubber3Transform;
                rubber4.Transform = Matrix.CreateRotationZ(.5f * theStates.accc) * rubber4Transform;
            }
            // Spring length shrinks with wheel displacement d: 1 / (1.1 + 1.25d) gives 0.909 at d
            // = 0 and about 0.741 at d = 0.2.
            spring.Transform = springTransform * Matrix.CreateScale(new Vector3(1f / (1.1f + (theCar.Car.Wheels[1].displacement2 * 1.25f)), 1f, 1f)) * Matrix.CreateRotationZ((-1) * theCar.Car.Wheels[1].displacement2 * .15f);
            spring2.Transform = spring2Transform * Matrix.CreateScale(new Vector3(1f / (1.1f + (theCar.Car.Wheels[3].displacement2 * 1.25f)), 1f, 1f)) * Matrix.CreateRotationZ((-1) * theCar.Car.Wheels[3].displacement2 * .15f);
            // Pivots slide 15 × d along Backward, in the bone's scaled model units.
            pivot.Transform = pivotTransform* Matrix.CreateTranslation(((15f * theCar.Car.Wheels[1].displacement2) * (Vector3.Backward)));
            pivot2.Transform = pivot2Transform * Matrix.CreateTranslation(((15f * theCar.Car.Wheels[3].displacement2) * (Vector3.Backward)));
            lowerspring.Transform = Matrix.CreateRotationZ((-1) * theCar.Car.Wheels[1].displacement2 * .4f) * lowerspringTransform;
            lowerspring2.Transform = Matrix.CreateRotationZ((-1) * theCar.Car.Wheels[3].displacement2 * .4f) * lowerspring2Transform;
            topspring.Transform = Matrix.CreateRotationZ(1.1f * theCar.Car.Wheels[1].displacement2 * .1f) * topspringTransform;
            topspring2.Transform = Matrix.CreateRotationZ(1.1f * theCar.Car.Wheels[3].displacement2 * .1f) * topspring2Transform;            
            upper.Transform = upperTransform * Matrix.CreateRotationX(-.75f * theCar.Car.Wheels[1].displacement2 * 1f);
            upper2.Transform = upper2Transform * Matrix.CreateRotationX(-.75f * theCar.Car.Wheels[3].displacement2 * 1f);
            lower.Transform = Matrix.CreateRotationZ(1.1f * theCar.Car.Wheels[1].displacement2 * .4f) * lowerTransform;
            lower2.Transform = Matrix.CreateRotationZ(1.1f * theCar.Car.Wheels[3].displacement2 * .4f) * lower2Transform;

            // The rear arm angle is -0.75d - 0.05, so at rest (d = 0) the arm is already tilted
            // 0.05 rad.
            rear.Transform = Matrix.CreateRotationY((-.75f * theCar.Car.Wheels[0].displacement2 - .05f) * 1f) * rearTransform;
            rear2.Transform = Matrix.CreateRotationY((-.75f * theCar.Car.Wheels[2].displacement2 - .05f) * 1f) * rear2Transform;
            // Rear spring Z scale is 1.25 / (1 + 1.1d): 1.25 at rest, about 1.02 at d = 0.2.
            rearspring.Transform = Matrix.CreateScale(new Vector3(1f, 1f, (1.25f / (1f + (theCar.Car.Wheels[0].displacement2 * 1.1f))))) * Matrix.CreateRotationY((1f * theCar.Car.Wheels[0].displacement2 - .4f) * 1.1f) * rearspringTransform;
            rearspring2.Transform = Matrix.CreateScale(new Vector3(1f, 1f, (1.25f / (1f + (theCar.Car.Wheels[2].displacement2 * 1.1f))))) * Matrix.CreateRotationY((1f * theCar.Car.Wheels[2].displacement2 - .4f) * 1.1f) * rearspring2Transform;
            wheel3.Transform = Matrix.CreateRotationZ((-.75f * theCar.Car.Wheels[0].displacement2 - .05f) * 1f) * wheel3Transform;
            wheel4.Transform = Matrix.CreateRotationZ((-.75f * theCar.Car.Wheels[2].displacement2 - .05f) * 1f) * wheel4Transform;


            // Speakers move back and forth with OurContent.audioSum: the offset is 1.5 - 0.05 ×
            // audioSum along Forward.
            speaker1.Transform = Matrix.CreateTranslation(Vector3.Forward * (-(OurContent.audioSum * .05f) + 1.5f)) * speaker1Transform;
            speaker2.Transform = Matrix.CreateTranslation(Vector3.Forward * (-(OurContent.audioSum * .05f) + 1.5f)) * speaker2Transform;
        
            // Absolute bone transforms are recomputed after all local edits and copied into this
            // buggy's column of the shared table.
            carModel.CopyAbsoluteBoneTransformsTo(boneTransforms);
            for (int i = 0; i < boneCount; i++)
            {
                OurContent.boneTransforms[i][ourIndex] = boneTransforms[i];
            }
            world = Matrix.CreateScale(.025f) * Matrix.CreateRotationY(MathHelper.PiOver2) * Orientation2 * Matrix.CreateTranslation(Position2 + Orientation2.Down * 1f);
            wvp = world * camera.View * camera.Projection;
            // The shadow camera sits lightDistance back along the sun direction, aimed at the
            // buggy, with OurContent's field of view and clip planes.
            Matrix lightsView = Matrix.CreateLookAt(Position2 - sunDirection * OurContent.lightDistance, Position2, Vector3.Up);
            Matrix lightsProjection = Matrix.CreatePerspectiveFieldOfView((float)(MathHelper.Pi / OurContent.fieldofView), OurContent.aspectRatio, OurContent.nearPlaneDistance, OurContent.farPlaneDistance);
            lightsViewProjectionMatrix = lightsView * lightsProjection;
        }

        public void UpdatePosition()
        {
            // Eases the render pose toward the physics pose. SmoothStep at 0.25 moves Position2
            // 0.25² × (3 - 0.5) = 15.6% of the gap per call; Orientation2 moves 25%.
            Orientation2 = Matrix.Lerp(Orientation2, Orientation, .25f);
            Position2 = Vector3.SmoothStep(Position2, Position, .25f);
        }

        public void HandleOrientation()
        {
            // Only on the takeoff edge (now airborne, on the ground last tick) is Orientation3.Up
            // pulled toward the landing normal, weighted 10 / (timeJump + 1). The frame is then
            // rebuilt and pushed to the body.
            if (hopTracker.isHop)
            {
                if (!theStates.currentG && theStates.previousG)
                {
                    Orientation3.Up = Vector3.Lerp(Orientation3.Up, hopTracker.destPosition, 10f / (hopTracker.timeJump + 1f));
                    Orientation3.Up = Vector3.Normalize(Orientation3.Up);

                    Orientation3.Right = Vector3.Cross(Orientation3.Forward, Orientation3.Up);
                    Orientation3.Right = Vector3.Normalize(Orientation3.Right);

                    Orientation3.Forward = Vector3.Cross(Orientation3.Up, Orientation3.Right);
                    Orientation3.Forward = Vector3.Normalize(Orientation3.Forward);
                    theCar.Body.SetOrientation(Orientation3);
                    Orientation2 = Orientation3;
                }
            }
        }

        public void doPhysics(float time)
        {
            #region autodrive
            if (!theStates.userDrive || theStates.autodrive)
            {
                // The AI aims two checkpoints ahead, wrapping at the floor length.
                int np = OurContent.OldTerrain.floor.Length;
                Vector3 tpos = OurContent.OldTerrain.floor[((theObjects.positionIndex + 2) % np)].theData;
                Vector3 newHop = Vector3.Normalize(tpos - Position);
                if (newHop != Vector3.Zero) hopTracker.forward = Vector3.Dot(Orientation.Right, newHop);
                // Whatever the dot product gave, forward ends at 1.
                hopTracker.forward = 1f;
                // Scales the step time by 1/0.003, so a 0.016 s step becomes about 5.33.
                time /= .003f;
                // Steering error is 0.05 times the sideways component (Forward, since Right is
                // travel) of the direction to the target plus theOff.
                if (tpos - Position + theObjects.theOff != Vector3.Zero) hopTracker.straight = .05f * Vector3.Dot(Orientation.Forward, Vector3.Normalize(tpos - Position + theObjects.theOff));

                // For example, speed 20, maxVelocity 40, time 5.33 and straight 0.02 give steer =
                // 5.33 × 0.5 × 0.02 ≈ 0.053. Steer then eases 1% toward 53 per call. Speeds below
                // 10 count as 10.
                if (hopTracker.straight != 0)hopTracker.steer = Math.Sign(Accelerate + .1f) * time * MathHelper.Clamp(Velocity.Length(), 10f, maxVelocity) / maxVelocity * hopTracker.straight;
                Steer = MathHelper.Lerp(Steer, hopTracker.steer * 1000f, .01f);
            }
            #endregion			

            // A pending reset is applied here, inside the physics step.
            if (rcar) rrcar();

            // An upside-down car (Up · world Up < 0) gets the roll-over penalty: the buggy is
            // marked dead and stopped, and deadT revives it 3 s later. The deadT check sends the
            // messages once.
            if (theStates.running)
                if (Vector3.Dot(Vector3.Up, Orientation.Up) < 0)
                {
                    if (alive)
                    {
                        if (!deadT.Enabled)
                        {
                            warning(ourIndex, -1, "kill");
                            warning(ourIndex, -1, "Roll Over, 3 sec. penalty.");
                            deadT.Enabled = true;
                            alive = false;
                            theStates.running = false;
                        }
                    }
                }
            // The rate is 0.02 × scaled time, about 0.107 at time 5.33. Buggy 0 eases at 0.025 ×
            // time toward maxVV itself.
            if (ourIndex != 0) maxVelocity = MathHelper.Lerp(maxVelocity, (float)(maxVV - ((4 - 2 * profile.currentProfile.difficulty) + OurContent.numBuggy - ourIndex + 1)), .02f * time);
            else maxVelocity = MathHelper.Lerp(maxVelocity, maxVV, .025f * time);
            // On the ground and outside a hop, speed is clamped to maxVelocity, keeping direction.
            // Hops are exempt so the launch is not cut.
            if (theCar.Car.isOnGround && Velocity.Length() >= maxVelocity && !hopTracker.isHop) theCar.Body.Velocity = Vector3.Normalize(theCar.Body.Velocity) * maxVelocity;
        }

        public void Hop(bool typ)
        {
            // Hops need the car on the ground, no hop in progress, and the buggy running.
            // Otherwise nothing changes.
            if (!hopTracker.isHop && theCar.Car.isOnGround && theStates.running)
            {
                hopTracker.hoptime1 = hopTracker.totalTime;
                hopTracker.timeRot = Vector3.Up * Steer * .1f;
                Vector3 weightedForce = Vector3.Zero;
                hopTracker.timeJump = 1f;
                // Each wheel's corner diagonal is weighted by the negative of its
                // extraDisplacement, adjusted by ±0.3 Steer. The sum ×15 is clamped to length 15,
                // and a zero sum becomes Up, so the later Normalize is always given a nonzero
                // vector.
                weightedForce = (-theCar.Car.Wheels[0].extraDisplacement - .3f * Steer) * Vector3.Normalize(Orientation.Left + Orientation.Forward) + (-theCar.Car.Wheels[1].extraDisplacement - .3f * Steer) * Vector3.Normalize(Orientation.Right + Orientation.Forward) + (-theCar.Car.Wheels[2].extraDisplacement + .3f * Steer) * Vector3.Normalize(Orientation.Left + Orientation.Backward) + (-theCar.Car.Wheels[3].extraDisplacement + .3f * Steer) * Vector3.Normalize(Orientation.Right + Orientation.Backward);
                weightedForce *= 15f;
                if (weightedForce == Vector3.Zero) weightedForce = Vector3.Up;
                weightedForce = MathHelper.Clamp(weightedForce.Length(), 0f, 15f) * Vector3.Normalize(weightedForce);
                #region check
                // typ false uses the stick-weighted force. typ true uses a fixed launch of length
                // 15 along 0.25 Right + Up.
                if (!typ)
                {
                    hopTracker.jumpV = weightedForce * 1f;
                }
                else
                {
                    hopTracker.jumpV = Vector3.Normalize(0.25f * Orientation.Right + Orientation.Up) * 15f;
                }
                #endregion
                hopTracker.isHop = true;
                Orientation3 = Orientation;

                Vector3 tempPos = Position;
                Vector3 gravity = Vector3.Zero;
                Vector3 new_gravity = Vector3.Zero;
                // Predicts the landing with a simple integration: the step is 1% of velocity plus
                // jump, gravity adds 0.0015 down per step, and timeJump grows 20 per step. A
                // straight-up launch near 14.5 rises for about 97 steps and lands near step 195,
                // so timeJump ends near 3900.
                Vector3 force = (theCar.Body.Velocity + hopTracker.jumpV) * .01f;
                // If the body is already at or below the terrain, no prediction is made and
                // finalPos is zero.
                if (tempPos.Y - heightMapInfo.GetHeight(tempPos) <= 0)
                {
                    hopTracker.finalPos = Vector3.Zero;
                }
                else
                {
                    // Friction and handbrake are restored on all wheels at takeoff, so the landing
                    // grips.
                    theCar.Car.Wheels[0].sideFriction = sideFriction;
                    theCar.Car.Wheels[0].fwdFriction = fwdFriction;
                    theCar.Car.Wheels[1].sideFriction = sideFriction;
                    theCar.Car.Wheels[1].fwdFriction = fwdFriction;
                    theCar.Car.Wheels[2].sideFriction = sideFriction;
                    theCar.Car.Wheels[2].fwdFriction = fwdFriction;
                    theCar.Car.Wheels[3].sideFriction = sideFriction;
                    theCar.Car.Wheels[3].fwdFriction = fwdFriction;
                    HBrake = 0f;
                    while (tempPos.Y - heightMapInfo.GetHeight(tempPos) > 0)
                    {
                        new_gravity = .0015f * Vector3.Down;
                        gravity += new_gravity;
                        force += new_gravity;
                        tempPos += force;
                        hopTracker.timeJump += 20.0f;
                    }
                    // The landing normal (Z flipped) becomes the target Up for the in-air
                    // orientation easing. The extra wheel displacement is cleared for the flight.
                    heightMapInfo.GetHeightAndNormal(tempPos, out height, out heightNormal);
                    hopTracker.destPosition = heightNormal;
                    hopTracker.destPosition.Z *= -1;
                    hopTracker.finalPos = tempPos;
                    theCar.Car.Wheels[0].extraDisplacement = 0f;
                    theCar.Car.Wheels[1].extraDisplacement = 0f;
                    theCar.Car.Wheels[2].extraDisplacement = 0f;
                    theCar.Car.Wheels[3].extraDisplacement = 0f;
                }
            }
        }

        public void Drive(float gamepad)
        {
            // Inputs under 0.05 in size count as released and set the handbrake. For example, 0.03
            // brakes while 0.06 drives.
            if (Math.Abs(gamepad) < .05f)
            {
                HBrake = 1f;
                Accelerate = 0f;
            }
            else
            {
                HBrake = 0f;
                Accelerate = gamepad * 1f;
            }
        }

        public void Burnout()
        {
            hopTracker.burnout = true;
            // theBurnout 2 doubles AI wheel lean, the spin of rubber and rubber2, and the yaw turn
            // in doPhysics2.
            hopTracker.theBurnout = 2f;
            theCar.Car.Burnout();
        }

        public void NoBurnout()
        {
            hopTracker.burnout = false;
            hopTracker.theBurnout = 1.0f;
            theCar.Car.NoBurnout();
        }

        public void prepareDirt()
        {
            // Each dirt quad scales with dirtLen: X by -6 × dirtLen × sign(acc), Y by 3 × dirtLen,
            // Z by ±4 to mirror sides. It sits at a fixed offset by its wheel and is raised by
            // that wheel's displacement. With acc 0 the X scale is 0, so the quad collapses.
            if (w3) theWorld = Matrix.CreateScale(new Vector3(-(0 + 6 * theStates.dirtLen) * Math.Sign(theStates.acc), 3f * theStates.dirtLen, 4f)) * Matrix.CreateRotationY(Steer) * Orientation2 * Matrix.CreateTranslation(Position2 + 1.2f * Orientation2.Backward + 1f * Orientation2.Down + -2.2f * Orientation2.Left + theCar.Car.Wheels[3].displacement2 * Orientation2.Up);
            // Only the wheel 3 and wheel 1 quads also turn with Steer.
            if (w1) theWorld2 = Matrix.CreateScale(new Vector3(-(0 + 6 * theStates.dirtLen) * Math.Sign(theStates.acc), 3f * theStates.dirtLen, -4f)) * Matrix.CreateRotationY(Steer) * Orientation2 * Matrix.CreateTranslation(Position2 - 1.2f * Orientation2.Backward + 1f * Orientation2.Down + -2.2f * Orientation2.Left + theCar.Car.Wheels[1].displacement2 * Orientation2.Up);
            if (w2) theWorld3 = Matrix.CreateScale(new Vector3(-(0 + 6 * theStates.dirtLen) * Math.Sign(theStates.acc), 3f * theStates.dirtLen, 4f)) * Orientation2 * Matrix.CreateTranslation(Position2 + 1.4f * Orientation2.Backward + 1f * Orientation2.Down + 2f * Orientation2.Left + theCar.Car.Wheels[2].displacement2 * Orientation2.Up);
            if (w0) theWorld4 = Matrix.CreateScale(new Vector3(-(0 + 6 * theStates.dirtLen) * Math.Sign(theStates.acc), 3f * theStates.dirtLen, -4f)) * Orientation2 * Matrix.CreateTranslation(Position2 - 1.4f * Orientation2.Backward + 1f * Orientation2.Down + 2f * Orientation2.Left + theCar.Car.Wheels[0].displacement2 * Orientation2.Up);
        }

        public void CreateFire()
        {
            // Only one fire exists at a time. Its 25 points are taken from pointLocation in the
            // buggy's local frame, and fireT is started for 10 s.
            if (fireEffect == null)
            {
                Vector3[] starPositions = new Vector3[25];
                for (int i = 0; i < 25; i++)
                {
                    RandomPointOnCircle();
                    starPositions[i] = pointLocation;
                }
                fireEffect = new FireEmitterBase(game, 25, ref starPositions, Vector3.Zero, new Color(Color.Orange.ToVector4()));
                game.Components.Add(fireEffect);
                fireT.Enabled = true;
            }
        }
        private Vector3 RandomPointOnCircle()
        {
            float radius = 1.0f;
            // X lies in [-2, 2) and Z in [-0.6, 0.6). Y = 0.2 × sqrt(1 + X² + Z²) - 0.5 plus a
            // random value in [0, 1). For example, X = Z = 0 with a draw of 0.5 gives Y = 0.2.
            double X = 2.0f * (random.NextDouble() * 2 * radius - radius) - 0.0f;
            double Z = 0.6f * (random.NextDouble() * 2 * radius - radius);
            double Y = 0.2f * Math.Sqrt(radius * radius + X * X + Z * Z) - 0.5f + random.NextDouble();

            pointLocation = new Vector3((float)X, (float)Y, (float)Z);
            // The returned point is rotated by Orientation; the pointLocation field keeps the
            // unrotated one.
            return Vector3.Transform(pointLocation, Orientation);
        }

        public void KillFire()
        {
            // Removes the emitter from the game's components before disposing it, and clears the
            // reference so CreateFire can build a new one.
            if (fireEffect != null)
            {
                game.Components.Remove(fireEffect);
                fireEffect.Dispose();
                fireEffect = null;
            }
        }

        public void rrcar()
        {
            float ta = 0f;
            // Revives the buggy at its current checkpoint, one unit above the terrain, with the
            // render pose snapped to match so no smoothing glides from the old spot.
            alive = true;
            theStates.running = true;
            Vector3 tempPos0 = OurContent.OldTerrain.floor[(theObjects.positionIndex % OurContent.OldTerrain.floor.Length)].theData;
            Vector3 tempPos1 = OurContent.OldTerrain.floor[((theObjects.positionIndex + 1) % OurContent.OldTerrain.floor.Length)].theData;


            Position = OurContent.OldTerrain.floor[theObjects.positionIndex].theData;
            heightMapInfo.GetHeightAndNormal(Position, out height, out heightNormal); heightNormal.Z *= -1;
            Position = new Vector3(Position.X, height + 1f, Position.Z);
            Position2 = Position;
            // The same cut as at Load, where the list count was this buggy's index plus one.
            if (ourIndex != 0) maxVelocity -= (4 - 2 * profile.currentProfile.difficulty) + OurContent.numBuggy - ourIndex;
            Orientation3 = Orientation;
            Orientation3.Up = heightNormal;

            // Right is set to the direction toward the next checkpoint, with a wrap, so the buggy
            // faces along the track. Forward is rebuilt as Up × Right.
            Orientation3.Right = Vector3.Normalize(tempPos1 - tempPos0);
            Orientation3.Forward = Vector3.Cross(Orientation3.Up, Orientation3.Right);
            Orientation3.Forward = Vector3.Normalize(Orientation3.Forward);
            Orientation = Orientation3;
            Orientation2 = Orientation3;

            // Clearing the flag makes each reset request apply once.
            rcar = false;
        }

        public void resetCar()
        {
            rcar = true;
            // Stopping deadT here keeps a pending death timer from firing again after an explicit
            // reset.
            deadT.Enabled = false;
        }

        public void Draw()
        {
            // Scene-wide parameters are set once per draw. The light sits 25 units back along the
            // sun direction from the smoothed position, and shade maps to 0.75 × shade + 0.1, so 1
            // gives 0.85 and 0 gives 0.1.
            bumpmapEffect.CurrentTechnique = bumpmapEffect.Techniques["PointLight"];
            bumpmapEffect.Parameters["LightColor"].SetValue(sun2 + Color.White.ToVector4());
            bumpmapEffect.Parameters["cameraPos"].SetValue(camera.Position);
            bumpmapEffect.Parameters["vecLightPos"].SetValue(Position2 - sunDirection * 25);
            bumpmapEffect.Parameters["theShade"].SetValue(heightMapInfo.shade[(int)Position.X, (int)Position.Z] * .75f + .1f);
            foreach (ModelMesh mesh in carModel.Meshes)
            {
                // The screen bone is drawn with the PointLight4 technique and the car menu
                // texture. Every other bone uses PointLight with its draw flag as yess.
                if (mesh.ParentBone.Index == screen)
                {
                    bumpmapEffect.CurrentTechnique = bumpmapEffect.Techniques["PointLight4"];
                    bumpmapEffect.Parameters["xTexture"].SetValue(OurContent.carMenu);
                }
                else
                {
                    bumpmapEffect.CurrentTechnique = bumpmapEffect.Techniques["PointLight"];
                    if (!theColors[mesh.ParentBone.Index].draw) bumpmapEffect.Parameters["yess"].SetValue(false);
                    else bumpmapEffect.Parameters["yess"].SetValue(true);
                }
                foreach (ModelMeshPart meshpart in mesh.MeshParts)
                {
                    game.GraphicsDevice.SetVertexBuffer(meshpart.VertexBuffer, meshpart.VertexOffset);
                    game.GraphicsDevice.Indices = meshpart.IndexBuffer;
                    // Each part is drawn with its absolute bone transform times the buggy world,
                    // both for world space and for the combined world-view-projection.
                    bumpmapEffect.Parameters["xWorld"].SetValue(boneTransforms[mesh.ParentBone.Index] * world);
                    bumpmapEffect.Parameters["wvp"].SetValue(boneTransforms[mesh.ParentBone.Index] * wvp);
                    bumpmapEffect.Parameters["xColor"].SetValue(theColors[mesh.ParentBone.Index].theColor);
                    bumpmapEffect.Parameters["xTex"].SetValue(theColors[mesh.ParentBone.Index].xTex);


                    foreach (EffectPass pass in bumpmapEffect.CurrentTechnique.Passes)
                    {
                        pass.Apply();
                        game.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, meshpart.NumVertices, meshpart.StartIndex, meshpart.PrimitiveCount);
                    }
                }
            }
        }

        public void DrawShadow()
        {
            foreach (ModelMesh mesh in carModel.Meshes)
            {
                // Uses the ShadowMap technique with the light camera from UpdateMatrices.
                // mesh.Draw renders through the parts' effect, which setGame set to bumpmapEffect.
                bumpmapEffect.Parameters["xLightsViewProjection"].SetValue(lightsViewProjectionMatrix);
                bumpmapEffect.Parameters["xWorld"].SetValue(boneTransforms[mesh.ParentBone.Index] * world);
                bumpmapEffect.Parameters["wvp"].SetValue(boneTransforms[mesh.ParentBone.Index] * wvp);
                bumpmapEffect.CurrentTechnique = bumpmapEffect.Techniques["ShadowMap"];
                mesh.Draw();
            }
        }

        public void DrawAvatar(GameTime gameTime)
        {
            // The rider is scaled 1.25, turned -π/2 about Y and seated 0.4 down and 0.25 left of
            // the smoothed position, then drawn with the pose array from UpdateMatrices.
            avatar.World = Matrix.CreateScale(1.25f) * Matrix.CreateRotationY(-MathHelper.PiOver2) * Orientation2 * Matrix.CreateTranslation(Position2 + Orientation2.Down * .4f + Orientation2.Left * .25f);
            avatar.Renderer.View = camera.View;
            avatar.Renderer.Projection = camera.Projection;
            avatar.Renderer.World = avatar.World;
            avatar.Renderer.Draw(tb, avatar.Animation.Expression);
        }

        public void clearit()
        {
            // Drops accumulated forces and spin without changing linear velocity.
            theCar.Body.ClearForces();
            theCar.Body.AngularVelocity = Vector3.Zero;
        }
        /// <summary>
        /// Every buggy uses this timer. It revives and repositions the buggy.
        /// </summary>
        public void ddT(object source, Timer3.ElapsedEventArgs e)
        {
            theStates.running = true;
            alive = true;
            damage = 0f;
            KillFire();
            // resetCar queues the reposition for the next physics step and disables deadT; the
            // explicit disable after it keeps the timer off as well.
            resetCar();
            deadT.Enabled = false;
            warning(ourIndex, -1, "kill");
            warning(ourIndex, -1, "Vehicle Reset.");
        }

        public void ready(object source, Timer3.ElapsedEventArgs e)
        {
            // One-shot: hopping is re-armed and the timer stops until the next landing edge
            // enables it.
            canhop = true;
            hopdelay.Enabled = false;
        }

        public void UpdateStates(object source, Timer3.ElapsedEventArgs e)
        {
            // Buggy 0 publishes its checkpoint index to OurContent.choice.
            if (ourIndex == 0) OurContent.choice = theObjects.positionIndex;
            int carPlace = 0;
            // For example, lap 2, floorLength 50 and checkpoint 7 give 2 × 50 + 7 = 107. Only
            // buggies with a strictly greater value count as ahead, so tied buggies share a place.
            gamePosition = theStates.lapIndex * floorLength + theObjects.positionIndex;
            for (int i = 0; i < OurContent.numBuggy; i++)
            {
                if (i == ourIndex) continue;
                // closestBuggy starts at 1 and is only replaced by a strictly nearer buggy. Buggy 1
                // replaces itself with the first other buggy.
                if (theObjects.closestBuggy == ourIndex || Vector3.DistanceSquared(Position, ourGameObjects[i].Position) < Vector3.DistanceSquared(Position, ourGameObjects[theObjects.closestBuggy].Position))
                {
                    theObjects.closestBuggy = i;
                }
                // The first numBuggy entries of ourGameObjects must all be Atv, because each is
                // cast to read its gamePosition.
                if (((Atv)ourGameObjects[i]).gamePosition > gamePosition) carPlace++;
            }
            leadPosition = carPlace + 1;
            if (ourIndex == 0) OurContent.placementLaps = leadPosition;
            // Within 25 units of the closest buggy: if that buggy is not behind (its direction
            // dotted with Right > -0.5), take the opposite of its offset so the two split sides;
            // otherwise use a ±4 lateral offset by index parity. Farther away, the offset is
            // cleared.
            if (Vector3.DistanceSquared(Position, ourGameObjects[theObjects.closestBuggy].Position) < 25 * 25)
            {
                if (Vector3.Dot(Vector3.Normalize(ourGameObjects[theObjects.closestBuggy].Position - Position), Orientation.Right) > -0.5f)
                {
                    theObjects.theOff = -((Atv)ourGameObjects[theObjects.closestBuggy]).theObjects.theOff;
                }
                else
                {
                    theObjects.theOff = Vector3.Cross(Vector3.Normalize(OurContent.OldTerrain.floor[(theObjects.positionIndex + 1) % floorLength].theData - OurContent.OldTerrain.floor[theObjects.positionIndex].theData), Vector3.Up) * 8.0f * ((ourIndex % 2) - .5f);
                }
            }
            else
            {
                theObjects.theOff = Vector3.Zero;
            }

            #region dustState
            // Exhaust puffs appear while throttle is low or in an AI burnout (drivePower above 1),
            // but not before the engine start has begun, and not at 10 or more damage.
            if (damage < 10f) if ((theStates.acc < .5f || theStates.drivePower > 1f) && !(!theStates.running && !theStates.start)) exaust.AddParticle(Position2 + 1.25f * Orientation.Up + 2.25f * Orientation2.Left + Orientation.Backward * .2f, 2f * Orientation2.Up + Velocity);
            #endregion
            #region checkpointTracker
            location = theObjects.location;
            location.Y = Position.Y;
            currentDist = (Vector3.DistanceSquared(Position, location) < 50 * 50);
            // Within 15 units, the checkpoint counts as reached. Passing the last one closes a
            // lap; a lap time is (laptime2 - laptime1) / 100 truncated and then × 0.1, so 83456 ms
            // gives 83.4 s.
            if (Vector3.DistanceSquared(Position, location) < 15 * 15)
            {
                theObjects.positionIndex++;

                if (theObjects.positionIndex >= OurContent.OldTerrain.floor.Length)
                {
                    hopTracker.laptime2 = hopTracker.totalTime;
                    float tft = .1f * (int)((hopTracker.laptime2 - hopTracker.laptime1) / 100.0f);
                    hopTracker.laptime1 = hopTracker.totalTime;

                    // Before the last lap, the index wraps to 0, buggy 0 records the time and
                    // shows it, and lapIndex advances.
                    if (theStates.lapIndex < OurContent.numLaps)
                    {
                        theObjects.positionIndex = 0;

                        if (ourIndex == 0)
                        {
                            OurContent.lapTime[theStates.lapIndex - 1] = tft;
                            warning(ourIndex, -1, "kill");
                            warning(ourIndex, -1, "Lap " + theStates.lapIndex + ":  " + tft + " seconds.");

                        }

                        theStates.lapIndex++;

                    }
                    else
                    {
                        // On the final lap, buggy 0 records the time and placing, and the warning
                        // carries the finished lap number with an empty message. Afterwards the
                        // buggy switches to autodrive. Laps beyond numLaps only wrap the index.
                        theObjects.positionIndex = 0;
                        if (theStates.lapIndex <= OurContent.numLaps)
                        {
                            if (ourIndex == 0) OurContent.lapTime[theStates.lapIndex - 1] = tft;
                            if (ourIndex == 0) OurContent.placementLaps = leadPosition;
                            #region message
                            warning(ourIndex, -1, "kill");
                            warning(ourIndex, theStates.lapIndex, "");
                            #endregion

                            theStates.lapIndex++;

                        }
                        theStates.autodrive = true;
                    }
                }
            }
            else
            {
                // Not at the target: scan ahead for a strictly nearer checkpoint, 100 ahead for
                // buggy 0 and 20 for others, with wrap, so a missed checkpoint does not hold the
                // buggy back.
                int tempPositionIndex = 0;
                float tempDist = 0f;
                tempDist = Vector3.DistanceSquared(Position, theObjects.location);

                if (ourIndex == 0)
                {
                    for (int i = 0; i < 100; i++)
                    {
                        tempPositionIndex = (theObjects.positionIndex + 1 + i) % floorLength;
                        if (Vector3.DistanceSquared(Position, OurContent.OldTerrain.floor[tempPositionIndex].theData) < tempDist && onTrack)
                        {
                            theObjects.location = OurContent.OldTerrain.floor[tempPositionIndex].theData;
                            theObjects.positionIndex = tempPositionIndex;
                            tempDist = Vector3.DistanceSquared(Position, theObjects.location);
                        }
                    }

                }
                else
                {
                    for (int i = 0; i < 20; i++)
                    {
                        tempPositionIndex = (theObjects.positionIndex + 1 + i) % floorLength;
                        if (Vector3.DistanceSquared(Position, OurContent.OldTerrain.floor[tempPositionIndex].theData) < tempDist && onTrack)
                        {
                            theObjects.location = OurContent.OldTerrain.floor[tempPositionIndex].theData;
                            theObjects.positionIndex = tempPositionIndex;
                            tempDist = Vector3.DistanceSquared(Position, theObjects.location);
                        }
                    }
                }
            }
            previousDist = currentDist;
            // The target is rebuilt from the checkpoint index each tick; AI drivers also get the
            // sideways offset added.
            theObjects.location = OurContent.OldTerrain.floor[theObjects.positionIndex].theData;
            if ((!theStates.userDrive || theStates.autodrive)) theObjects.location += theObjects.theOff;
            #endregion
            // AI drivers hop when the next checkpoint has type 1. Hop itself refuses while
            // airborne, already hopping, or not running.
            if ((!theStates.userDrive || theStates.autodrive) && (OurContent.OldTerrain.floor[(theObjects.positionIndex + 1) % floorLength].type == 1)) Hop(true);
            theStates.currentA = Math.Abs(theCar.Car.Accelerate) > 0.05f;
            theStates.currentG = theCar.Car.isOnGround;
            // Landing edge: the hop re-arm timer starts, a 25-unit boost along Right is added, and
            // adist records the miss from the predicted landing. Air time of 1.65 s or more,
            // truncated to tenths, is added to OurContent.airTime and shown for buggy 0.
            if (theStates.currentG && !theStates.previousG)
            {
                hopdelay.Enabled = true;
                heightMapInfo.GetHeightAndNormal(Position, out height, out heightNormal);
                Velocity += Orientation.Right * 25f;
                hopTracker.adist = Vector3.Distance(hopTracker.finalPos, Position);
                if (hopTracker.isHop)
                {
                    hopTracker.hoptime2 = hopTracker.totalTime;
                    float tft = .1f * (int)((hopTracker.hoptime2 - hopTracker.hoptime1) / 100.0f);
                    if (tft >= 1.65f)
                    {
                        if (ourIndex == 0)
                        {
                            OurContent.airTime += tft;
                            warning(ourIndex, -1, "kill");
                            warning(ourIndex, -1, tft + " seconds air time.");
                        }
                    }
                    hopTracker.hoptime1 = 0f;
                    hopTracker.hoptime2 = 0f;
                }
                hopTracker.isHop = false;
            }
            // A fresh throttle press restores wheel friction and releases the handbrake.
            if (theStates.currentA && !theStates.previousA)
            {
                theCar.Car.Wheels[0].sideFriction = sideFriction;
                theCar.Car.Wheels[0].fwdFriction = fwdFriction;
                theCar.Car.Wheels[1].sideFriction = sideFriction;
                theCar.Car.Wheels[1].fwdFriction = fwdFriction;
                theCar.Car.Wheels[2].sideFriction = sideFriction;
                theCar.Car.Wheels[2].fwdFriction = fwdFriction;
                theCar.Car.Wheels[3].sideFriction = sideFriction;
                theCar.Car.Wheels[3].fwdFriction = fwdFriction;
                HBrake = 0.0f;
            }
            theStates.previousA = theStates.currentA;
            theStates.previousG = theStates.currentG;

            // The Accelerate setter halves input below the speed limit, so doubling it recovers
            // the driver's input in that case.
            theStates.acc = 2f * Accelerate;
            // dirtLen eases 20% toward clamp(|acc - speed/10 × sign(acc)|, 0, 1.25). For example,
            // acc 1 at speed 5 targets |1 - 0.5| = 0.5: spinning more than the speed warrants
            // makes longer spray.
            theStates.dirtLen = MathHelper.Lerp(theStates.dirtLen, MathHelper.Clamp(Math.Abs(theStates.acc - ((Velocity.Length() / 10f) * Math.Sign(theStates.acc))), 0f, 1.25f), .2f);

            incr -= MathHelper.Clamp(Math.Abs(theStates.acc), .01f, .4f) * .015f;
            incr2 -= MathHelper.Clamp(Math.Abs(theStates.acc), .01f, .4f) * .015f;
            incr3 -= MathHelper.Clamp(Math.Abs(theStates.acc), .01f, .4f) * .015f;
            incr4 -= MathHelper.Clamp(Math.Abs(theStates.acc), .01f, .4f) * .015f;

            // Each wheel's dirt flag and counter follow the floor contact reported for that wheel
            // at this tick.
            if (theCar.Car.Wheels[3].OnFloor) { if (incr < .5f) incr = .9f; w3 = true; }
            else { if (incr > .5f) incr = .5f; if (incr < 0f) incr = 0f; w3 = false; }
            if (theCar.Car.Wheels[1].OnFloor) { if (incr2 < .5f) incr2 = .9f; w1 = true; }
            else { if (incr2 > .5f) incr2 = .5f; if (incr2 < 0f) incr2 = 0f; w1 = false; }
            if (theCar.Car.Wheels[2].OnFloor) { if (incr3 < .5f) incr3 = .9f; w2 = true; }
            else { if (incr3 > .5f) incr3 = .5f; if (incr3 < 0f) incr3 = 0f; w2 = false; }
            if (theCar.Car.Wheels[0].OnFloor) { if (incr4 < .5f) incr4 = .9f; w0 = true; }
            else { if (incr4 > .5f) incr4 = .5f; if (incr4 < 0f) incr4 = 0f; w0 = false;}
        }
        public override bool handleCollisionDetection(CollisionSkin owner, CollisionSkin collidee)
        {
            // The boolean result is this callback's verdict to JigLibX on the contact; a false
            // result discards it. Inactive collidees return false before any effect.
            hit = collidee.ID;
            if (!collidee.alive) return false;
            if (collidee.ID == 2) return true;//ground

            // Impact strength is 10% of relative speed, capped at 3. For example, a 20-unit
            // closing speed gives 2.
            float td = MathHelper.Clamp((collidee.Owner.Velocity-Velocity).Length() * .1f, 0f, 3f);

            #region Collisions

            // Rumble is set only when the profile's vibrate setting is 0 and the other skin is not
            // ground, from the same relative speed capped at 1.
            if (profile.currentProfile.vibrate == 0 && collidee.ID > 2)
            {
                theStates.colV = MathHelper.Clamp((collidee.Owner.Velocity - Velocity).Length() * .1f, 0f, 1f);
            }
            // Skins 300–399 are shots. Each adds 0.05 damage (200 shots from 0), and the shot that
            // crosses 10 starts the fire, moves the target 4 checkpoints ahead and marks the buggy
            // dead. Update then starts the 3 s revive.
            if (collidee.ID >= 300 && collidee.ID < 400)//SHOT
            {
                if (alive)
                {
                    if (damage + .05f >= 10f && damage < 10f)
                    {
                        CreateFire();
                        warning(ourIndex, -1, "kill");
                        warning(ourIndex, -1, "Trial by fire. 3 sec. penalty.");
                        theObjects.positionIndex = (theObjects.positionIndex + 4) % floorLength;
                        alive = false;
                    }
                    damage += .05f;
                }
                return false;
            }

            // Skins 600–699 map to ourGameObjects[ID % 100]. If that object is alive, airTime
            // gains 1 and a beep plays, and the contact returns false; otherwise the later checks
            // run.
            if (collidee.ID >= 600 && collidee.ID < 700)
            {
                if (ourGameObjects[collidee.ID % 100].alive)
                {
                    OurContent.airTime++;
                    try { OurContent.soundBank2.GetCue("beep").Play(); }
                    catch { }
                    warning(ourIndex, -1, "kill");
                    warning(ourIndex, -1, "100 Bonus pts.");
                    return false;
                }
            }

            if (collidee.ID >= 100 && collidee.ID < 200)//CAR
            {
                collisionCount++;

            }
            // This check runs for any collidee that reaches it, not only cars. When it fires, a
            // car ahead (dot > 0.5) cuts maxVelocity to 75% and the hit adds td × 0.25 damage.
            if (collisionCount > 10f)
            {
                if (Vector3.Dot(Vector3.Normalize(collidee.Owner.Position - Position), Orientation.Right) > .5f) maxVelocity *= .75f;
                collisionCount = 0f;
                if (td * .25f + damage >= 10f && damage < 10f)
                {
                    CreateFire();
                    warning(ourIndex, -1, "kill");
                    warning(ourIndex, -1, "Smash up derby. 3 sec. penalty.");
                    alive = false;
                }
                damage += td * .25f;
            }


            // Skins 200–299 and 500–599 map to ourGameObjects[ID % 100] and are handled by that
            // object's animal code.
            if (collidee.ID >= 200 && collidee.ID < 300 || collidee.ID >= 500 && collidee.ID < 600)
            {
                // Codes 3, 4 and 22 explode on impacts of strength 1 or more. Codes 3 and 4 are
                // removed (dead, lifted 100 units, body inactive) while 22 stays, and the buggy
                // takes td damage.
                if (ourGameObjects[collidee.ID % 100].animal == 3 || ourGameObjects[collidee.ID % 100].animal == 4 || ourGameObjects[collidee.ID % 100].animal == 22)
                {
                    if (td >= 1f && ourGameObjects[collidee.ID % 100].alive)
                    {
                        for (int i = 0; i < 20; i++) explode.AddParticle(Position, Velocity * .5f);

                        if (ourGameObjects[collidee.ID % 100].animal != 22)
                        {
                            ourGameObjects[collidee.ID % 100].alive = false;
                            ourGameObjects[collidee.ID % 100].Position += 100f * Vector3.Up;
                            ourGameObjects[collidee.ID % 100].theBullet.PhysicsObject.Body.SetInactive();
                        }

                        if (td + damage >= 10f && damage < 10f)
                        {
                            CreateFire();
                            warning(ourIndex, -1, "kill");
                            if (ourGameObjects[collidee.ID % 100].animal == 22) warning(ourIndex, -1, "Twisted flaming mass of bubbling molten steel. 3 sec. penalty.");
                            else if (ourGameObjects[collidee.ID % 100].animal == 3) warning(ourIndex, -1, "Blown to smitherines. 3 sec. penalty.");
                            else if (ourGameObjects[collidee.ID % 100].animal == 4) warning(ourIndex, -1, "Mowing the mine feild. 3 sec. penalty.");
                            alive = false;
                        }
                        damage += td;
                        // Sound setup is inside try/catch, so a cue failure cannot break collision
                        // handling.
                        try
                        {
                            listener.Position = camera.Position;
                            listener.Velocity = Velocity;
                            listener.Forward = Orientation.Right;
                            listener.Up = Orientation.Up;
                            emitter.Position = ourGameObjects[collidee.ID % 100].Position;
                            emitter.Velocity = ourGameObjects[collidee.ID % 100].Velocity;
                            emitter.Forward = Vector3.Normalize(-ourGameObjects[collidee.ID % 100].Position + camera.Position);
                            emitter.Up = Vector3.Up;

                            Cue explosionSound = OurContent.soundBank.GetCue("explosion2");
                            explosionSound.Apply3D(listener, emitter);
                            explosionSound.Play();
                        }
                        catch { }
                    }
                }
                // Code 2 adds 0.1 damage per contact with no speed threshold. Only the contact
                // that crosses 10 pushes the object away.
                if (ourGameObjects[collidee.ID % 100].animal == 2)
                {
                    if (.1f + damage >= 10f && damage < 10f)
                    {
                        CreateFire();
                        warning(ourIndex, -1, "kill");
                        warning(ourIndex, -1, "Too much rock and roll. 3 sec. penalty.");
                        ourGameObjects[collidee.ID % 100].Velocity += 10f * Vector3.Normalize(ourGameObjects[collidee.ID % 100].Position - Position);
                        alive = false;
                    }
                    damage += .1f;
                }
                return true;
            }
            else if (collidee.ID >= 400 && collidee.ID < 500)
            {
                return false;
            }
            return true;

            #endregion
        }
        private void fireT_Elapsed(object source, Timer3.ElapsedEventArgs e)
        {
            // Only stops the timer; the fire itself lasts until KillFire runs.
            fireT.Enabled = false;
        }

        public void HandleInput(Nuclex.Input.Devices.ExtendedGamePadState lastGamePadState, Nuclex.Input.Devices.ExtendedGamePadState currentGamePadState)
        {
            #region Reset
            // Button 3 pressed this frame resets a living buggy, even under autodrive, since this
            // check comes before the autodrive return.
            if (lastGamePadState.GetButton(3) == ButtonState.Released && currentGamePadState.GetButton(3) == ButtonState.Pressed)
            {
                if (alive)
                {
                    resetCar();
                    warning(ourIndex, -1, "kill");
                    warning(ourIndex, -1, "Vehicle Reset.");

                }
            }
            #endregion
            if (theStates.autodrive) return;
            // A throttle press ends any burnout.
            if (theStates.currentA) NoBurnout();
            // The second stick tilts the car: X adds +0.35 to wheels 0 and 1 and -0.35 to 2 and 3,
            // and Y alternates between pairs, plus a quarter of theBurnout times ∓Steer. For
            // example, X = 1 and Y = 0 give +0.35, +0.35, -0.35, -0.35.
            theCar.Car.Wheels[0].extraDisplacement = (.35f * (currentGamePadState.RotationX + 1f * currentGamePadState.RotationY)) + hopTracker.theBurnout * .25f * -Steer;
            theCar.Car.Wheels[1].extraDisplacement = (.35f * (currentGamePadState.RotationX - 1f * currentGamePadState.RotationY)) + hopTracker.theBurnout * .25f * -Steer;
            theCar.Car.Wheels[2].extraDisplacement = (.35f * (-currentGamePadState.RotationX + 1f * currentGamePadState.RotationY)) + hopTracker.theBurnout * .25f * Steer;
            theCar.Car.Wheels[3].extraDisplacement = (.35f * (-currentGamePadState.RotationX - 1f * currentGamePadState.RotationY)) + hopTracker.theBurnout * .25f * Steer;

            if (theStates.userDrive && !theStates.autodrive)
            {
                // Stick X maps to Steer at 0.75, which the setter halves to 0.375 at the car.
                // Throttle is Slider2 minus Slider1, so both triggers pressed cancel.
                Steer = -currentGamePadState.X * 0.75f;
                Drive((currentGamePadState.Slider2 - currentGamePadState.Slider1) * 1f);
            }



            #region Hop

            // Button 0 gives the fixed upward hop; button 9 gives the stick-weighted hop. canhop
            // is cleared before Hop checks its own conditions, and comes back only 200 ms after
            // the next landing edge.
            if (currentGamePadState.GetButton(0) == ButtonState.Pressed && lastGamePadState.GetButton(0) == ButtonState.Released ||
                currentGamePadState.GetButton(9) == ButtonState.Pressed && lastGamePadState.GetButton(9) == ButtonState.Released)
            {
                if (theStates.running && alive && canhop)
                {
                    canhop = false;
                    if (currentGamePadState.GetButton(0) == ButtonState.Pressed) Hop(true);
                    else Hop(false);
                }
            }
            #endregion

            if (lastGamePadState.GetButton(5) == ButtonState.Released && currentGamePadState.GetButton(5) == ButtonState.Pressed)
            {
                // Flips dir, which decides which end inc moves toward in UpdateMatrices.
                dir *= -1;
            }
        }

        public void HandleOrientation2()
        {
            if (hopTracker.isHop)
            {
                if ((!theCar.Car.isOnGround && !hopTracker.isHop))
                {
                    heightMapInfo.GetHeightAndNormal(Position, out height, out heightNormal);
                    hopTracker.destPosition = heightNormal;
                    hopTracker.destPosition.Z *= -1;
                    hopTracker.destPosition = Vector3.Normalize(hopTracker.destPosition);
                    Orientation3 = Orientation;
                    hopTracker.timeJump = 1000f;
                }
                // Inside the isHop branch this condition holds on every call, so Orientation3.Up
                // eases toward the landing normal each physics step while hopping. With timeJump
                // near 3900 the weight is about 0.0026 per call.
                if (!theStates.currentG && theStates.previousG || hopTracker.isHop)
                {
                    Orientation3.Up = Vector3.Lerp(Orientation3.Up, hopTracker.destPosition, 10f / (hopTracker.timeJump + 1f));
                    Orientation3.Up = Vector3.Normalize(Orientation3.Up);

                    Orientation3.Right = Vector3.Cross(Orientation3.Forward, Orientation3.Up);
                    Orientation3.Right = Vector3.Normalize(Orientation3.Right);

                    Orientation3.Forward = Vector3.Cross(Orientation3.Up, Orientation3.Right);
                    Orientation3.Forward = Vector3.Normalize(Orientation3.Forward);
                    theCar.Body.SetOrientation(Orientation3);
                    Orientation2 = Orientation3;
                }
            }
        }

        public void doPhysics2(float time)
        {
            int np = OurContent.OldTerrain.floor.Length;
            Vector3 tpos = OurContent.OldTerrain.floor[((theObjects.positionIndex + 2) % np)].theData;
            Vector3 newHop = Vector3.Normalize(tpos - Position);
            if (newHop != Vector3.Zero) hopTracker.forward = Vector3.Dot(Orientation.Right, newHop);
            hopTracker.forward = 1f;
            // Same 1/0.003 time scale as doPhysics, for both driver branches below.
            time /= .003f;
            #region autodrive
            if (!theStates.userDrive || theStates.autodrive)
            {

                if (tpos - Position + theObjects.theOff != Vector3.Zero) hopTracker.straight = .05f * Vector3.Dot(Orientation.Forward, Vector3.Normalize(tpos - Position + theObjects.theOff));

                if (hopTracker.straight != 0) hopTracker.steer = Math.Sign(Accelerate + .1f) * time * MathHelper.Clamp(Velocity.Length(), 10f, maxVelocity) / maxVelocity * hopTracker.straight;
                Steer = MathHelper.Lerp(Steer, hopTracker.steer * 1000f, .01f);
            }

            #endregion
            #region user drive
            else
            {
                // redtt is the sign of velocity along Right (1 when stopped), so steering reverses
                // when rolling backwards.
                int redtt = 1; if (Velocity.LengthSquared() > 0) redtt = Math.Sign(Vector3.Dot(Velocity, Orientation.Right));
                // The player's steering target is Right turned about Up by Steer × π/4, blended
                // 10% toward the direction of the checkpoint two ahead.
                hopTracker.destination = Steer * (MathHelper.Pi / 4) / 1f;
                newV = Vector3.Transform(Orientation.Right, Matrix.CreateFromAxisAngle(Orientation.Up, hopTracker.destination));
                hopTracker.rotation = Vector3.Lerp(newV, newHop, .1f);
                hopTracker.straight = 0f;
                if (hopTracker.rotation != Vector3.Zero)hopTracker.straight = .015f * Vector3.Dot(Orientation.Forward, hopTracker.rotation);

                // Yaw rate is 0.75 × time × clamp(speed, 2, max) / max × redtt × straight. Speeds
                // below 2 count as 2, so the car can still turn when nearly stopped.
                hopTracker.steer = .75f * time * MathHelper.Clamp(Velocity.Length(), 2f, maxVelocity) / maxVelocity * redtt * hopTracker.straight;
                // Multiplies component-wise by (1, 0.11, 1), keeping 11% of the world-Y spin per
                // step, which damps yaw the physics body builds up.
                theCar.Body.AngularVelocity *= Vector3.Right + Vector3.Backward + (Vector3.Up * (.11f));
            }
            #endregion
            // Forces are cleared during a hop so the predicted arc and orientation easing are not
            // disturbed.
            if (hopTracker.isHop) theCar.Body.ClearForces();
            HandleOrientation2();
            // Steering is applied as a direct yaw of the body about its Up by steer × theBurnout,
            // so a burnout turns twice as far.
            theCar.Body.SetOrientation(Orientation * Matrix.CreateFromAxisAngle(Orientation.Up, hopTracker.steer * hopTracker.theBurnout));
            // Spin above 3 rad/s (squared length 9) is scaled down to exactly 3.
            if (theCar.Body.AngularVelocity.LengthSquared() > 9.0f) theCar.Body.AngularVelocity = Vector3.Normalize(theCar.Body.AngularVelocity) * 3f;
            if (rcar) rrcar();

            if (theStates.running)
                if (Vector3.Dot(Vector3.Up, Orientation.Up) < 0)
                {
                    if (alive)
                    {
                        if (!deadT.Enabled)
                        {
                            warning(ourIndex, -1, "kill");
                            warning(ourIndex, -1, "Roll Over, 3 sec. penalty.");
                            deadT.Enabled = true;
                            alive = false;
                            theStates.running = false;
                        }
                    }
                }
            if (ourIndex != 0) maxVelocity = MathHelper.Lerp(maxVelocity, (float)(maxVV - ((4 - 2 * profile.currentProfile.difficulty) + OurContent.numBuggy - ourIndex + 1)), .02f * time);
            else maxVelocity = MathHelper.Lerp(maxVelocity, maxVV, .025f * time);
            if (theCar.Car.isOnGround && Velocity.Length() >= maxVelocity && !hopTracker.isHop) theCar.Body.Velocity = Vector3.Normalize(theCar.Body.Velocity) * maxVelocity;
            // Hop only stores jumpV. It is added to Velocity here once, on the next call while
            // hopping, and then cleared.
            if (hopTracker.jumpV != Vector3.Zero && hopTracker.isHop)
            {
                Velocity += hopTracker.jumpV;
                hopTracker.jumpV = Vector3.Zero;
            }
        }
        #endregion
    }
}
