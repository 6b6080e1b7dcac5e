/*
 * Builds, culls and draws a heightmap terrain together with its sky, ambient sounds, wheel dirt
 * and instanced vehicle models. The constructor loads assets, reads heights and shade from a
 * texture, carves a closed track and ramps into the vertex grid, computes normals, and cuts the
 * grid into an 8 by 8 set of patches. Around that core sits a ring of patches copied from the
 * opposite edges, so the map appears to repeat. Each frame, Update marks patches visible from the
 * camera and uploads per-vehicle instance data, and the draw methods render only the visible
 * patches, each shifted by its place offset. A timer started by the constructor runs passKill,
 * which flags patches hidden behind terrain as seen from the first vehicle, and Unload rather than
 * Dispose releases the resources.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;
using Innovation;

namespace Xbox360Game1
{
    public class TerrainMap : IDisposable
    {
        private static readonly BlendState ColorWriteDisable = new BlendState() { ColorWriteChannels = ColorWriteChannels.None };

        private Random random;
        /// <summary>
        /// One ambient sound slot: the cue and the world position it is emitted from. The
        /// constructor fills four slots, and Update replaces a slot's cue each time it starts a new
        /// one.
        /// </summary>
        private struct TheCues
        {
            public Vector3 pos;
            public Matrix Orientation;
            public Cue theCue;
        }
        private TheCues[] cues;
        /// <summary>
        /// Shared by all four cues. Update overwrites every field of both before each Apply3D call,
        /// so their values only matter for the cue being positioned at that moment.
        /// </summary>
        public AudioListener listener = new AudioListener();
        public AudioEmitter emitter = new AudioEmitter();

        public Texture2D hud;
        private SpriteFont font;

        private Effect theB;
        /// <summary>
        /// Vertex layout of a position and a point size: three floats at byte offset 0 and one
        /// float at offset 12, 16 bytes per vertex, matching SizeInBytes.
        /// </summary>
        public struct VertexPointSprite : IVertexType
        {
            public Vector3 position;
            public float pointSize;
            public static int SizeInBytes = 16;
            public static readonly VertexDeclaration VertexDeclaration;

            public VertexPointSprite(Vector3 position, float pointSize)
            {
                this.position = position;
                this.pointSize = pointSize;
            }

            VertexDeclaration IVertexType.VertexDeclaration { get { return VertexDeclaration; } }

            /// <summary>
            /// Builds the declaration once for the type, before the struct is first used, so every
            /// vertex reports the same instance through IVertexType.
            /// </summary>
            static VertexPointSprite()
            {
                VertexElement[] elements = new VertexElement[]
                {
                    new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
                    new VertexElement(sizeof(float)*3, VertexElementFormat.Single, VertexElementUsage.PointSize, 0)
                };

                VertexDeclaration = new VertexDeclaration(elements);
            }
        }

        /// <summary>
        /// Width, in patches, of the ring of copies around the core grid. quad is sized quadDivX +
        /// 2 * sideDepth by quadDivY + 2 * sideDepth, but the ring-building loops in LoadVertices
        /// address columns 0 and quadDivX + 1 and rows 0 and quadDivY + 1 directly, so they fill a
        /// ring one patch wide.
        /// </summary>
        private int sideDepth = 1;
        /// <summary>
        /// Mode string read by CalculateNormals and SaveT. LoadVertices sets it to "nothing" before
        /// the normals are computed, which makes CalculateNormals skip its sun shading and shadow
        /// pass; SaveT puts shade in the blue channel only when it is "finish".
        /// </summary>
        private string action = "";
        /// <summary>
        /// Patch size in height-map cells, terrainWidth / quadDivX with integer division; a
        /// 512-cell-wide map gives 64. It is set in LoadVertices before any patch is built.
        /// </summary>
        private int quadTreeSizeX = 0;
        private int quadTreeSizeY = 0;
        /// <summary>
        /// Number of patches along each axis of the core grid. Update, passKill and DrawTerrain2
        /// bound both axes with quadDivY, so those loops cover the whole grid only while the two
        /// counts match.
        /// </summary>
        private int quadDivX = 8;
        private int quadDivY = 8;
        private float acc = 0;
        /// <summary>
        /// Scratch field: calcQuad clears it, GetTerrainVertices raises it to the highest vertex it
        /// copies, and calcQuad then stores it as the patch's HiPos. Because the field is shared,
        /// patches must be built one at a time.
        /// </summary>
        private Vector3 hiPos = Vector3.Zero;
        /// <summary>
        /// One terrain patch: its vertex and index buffers with their CPU copies, its centre and
        /// highest point, the offset the shader adds to it, and the flags set by Update and
        /// passKill. Assigning one element to another copies the struct, so both copies then share
        /// the same buffer and billboard objects.
        /// </summary>
        private struct terrainTree
        {
            public VertexBuffer terrainVertexBuffer;
            public IndexBuffer terrainIndexBuffer;
            public VertexMultitextured[] tVertices;
            public int[] tIndices;
            /// <summary>
            /// Patch centre on the XZ plane at height zero. It is used for the camera distance and
            /// facing test and for the line-of-sight corners.
            /// </summary>
            public Vector3 pos;
            /// <summary>
            /// The highest copied vertex, with Z turned back to the positive world sign, plus the
            /// patch's extra shift. passKill aims one of its sight rays at it.
            /// </summary>
            public Vector3 HiPos;
            public float dis;
            /// <summary>
            /// Sent as the shader's "offset" parameter when the patch is drawn. Core patches use
            /// zero, and ring copies use plus or minus (terrainWidth - 1) in X and (terrainLength -
            /// 1) in Z, so a copied edge lands on the shared border vertex rather than one cell
            /// past it.
            /// </summary>
            public Vector4 place;
            /// <summary>
            /// Written by Update each frame; both terrain draw methods skip patches where it is
            /// false.
            /// </summary>
            public bool visible;
            /// <summary>
            /// Set true by calcQuad and whenever Update turns a hidden patch visible; cleared when
            /// Update hides the patch.
            /// </summary>
            public bool changed;
            /// <summary>
            /// Set by passKill when all three sight rays from the first object hit terrain; cleared
            /// for patches that are not visible.
            /// </summary>
            public bool takeDown;

            /// <summary>
            /// Created by calcQuad for patches near a type-1 build entry and null otherwise; the
            /// draw and unload code check for null.
            /// </summary>
            public Billboards billboard;
        }
        /// <summary>
        /// Patch grid indexed [x, y]. Indices 1 to quadDivX and 1 to quadDivY hold the core
        /// patches, while index 0 and the last index on each axis hold the ring copies.
        /// </summary>
        private terrainTree[,] quad;

        /// <summary>
        /// Per-bone, per-object instance transforms: instanceTransforms[bone][object] holds the
        /// transposed product of OurContent.boneTransforms and the object's world matrix.
        /// setInstance rebuilds it every frame.
        /// </summary>
        private Matrix[][] instanceTransforms;
        private Matrix[] shadowTransforms;
        /// <summary>
        /// Per-bone, per-object instance colours: the object's colour entry for that bone, doubled,
        /// in XYZ, and the terrain shade under the object in W.
        /// </summary>
        private Vector4[][] theLighting;
        /// <summary>
        /// One dynamic buffer for each entry of the first object's boneTransforms, each with one
        /// slot per object. setup creates them once, and DrawInstances binds them as the second
        /// stream.
        /// </summary>
        private DynamicVertexBuffer[] instanceVertexBuffer;
        private DynamicVertexBuffer shadowVertexBuffer;
        private DynamicVertexBuffer[] colorVertexBuffer;

        /// <summary>
        /// Per-instance layout of one matrix as four Vector4 values in BlendWeight usages 0 to 3,
        /// 64 bytes per instance. setInstance transposes each matrix before upload, so each Vector4
        /// holds one column of the original matrix.
        /// </summary>
        private static VertexDeclaration instanceVertexDeclaration;
        /// <summary>
        /// Per-instance layout of a single Vector4 colour, used by the colour stream in
        /// DrawInstances.
        /// </summary>
        private static VertexDeclaration colorVertexDeclaration;

        private Model theBox;
        private Effect basicEffect;

        private Ocean ocean;
        public TextureCube skyboxTexture;
        public LensFlareComponent lensFlare;

        private Matrix lightsViewProjectionMatrix;

        /// <summary>
        /// Terrain world times camera view and projection. It is rebuilt at the end of Update and
        /// used by the draw methods in the same frame.
        /// </summary>
        private Matrix wvp;
        /// <summary>
        /// Timer whose Elapsed handler runs UpdateStates. The constructor enables it, and Unload
        /// disables and disposes it.
        /// </summary>
        private Timer3 UpdateStatesT;

        private Model skyboxModel;
        private Texture2D theDirt;

        private Game game;

        private ContentManager Content;
        public SpriteBatch spriteBatch;

        private Innovation.Camera camera;

        public HeightMapInfo heightMapInfo;

        private Effect terrainEffect;
        private Effect ourEffect;

        /// <summary>
        /// Taken from the height-map image size; heightData, shade and surfaceNormals are all
        /// indexed [x, y] within these bounds.
        /// </summary>
        private int terrainWidth;
        private int terrainLength;

        /// <summary>
        /// Height per cell. LoadHeightData fills it from the image, and SetUpTerrainVertices then
        /// replaces it with the carved heights, clamped to 0.001..255, before HeightMapInfo and the
        /// physics terrain are built from it.
        /// </summary>
        public float[,] heightData;
        /// <summary>
        /// Per-cell light factor. It starts as the blue channel clamped to 0.15..1 and is copied
        /// into each vertex by CalculateNormals, which rewrites it only when its sun pass runs.
        /// </summary>
        public float[,] shade;

        private Texture2D heightMap;
        /// <summary>
        /// Per-cell unit normals written by CalculateNormals and handed to HeightMapInfo.
        /// </summary>
        private Vector3[,] surfaceNormals;

        /// <summary>
        /// entire terrain
        /// </summary>
        private VertexBuffer terrainVertexBuffer = null;
        private IndexBuffer terrainIndexBuffer = null;
        private Texture2D grassTexture;
        private Texture2D sandTexture;
        private Texture2D rockTexture;
        private Texture2D snowTexture;
        /// <summary>
        /// The (1, 1, -1) scale mirrors Z: vertices are built at Z = -y, so cell (x, y) ends up at
        /// world (x, height, y), the same coordinates the objects and the heightData indices use.
        /// </summary>
        private Matrix terrainWorld;

        public List<Atv> ourGameObjects;

        /// <summary>
        /// Full grid of vertices at index x + y * terrainWidth. Patches copy rectangles out of it,
        /// and setInstance and modify read per-cell shade from it after the build.
        /// </summary>
        private VertexMultitextured[] terrainVertices;

        private int[] terrainIndices;

        /// <summary>
        /// Update trims this list once it holds 40000 entries and copies it into vertices2 every
        /// frame; DrawModel4 draws that copy.
        /// </summary>
        private List<VertexMultitextured> verticesList2 = new List<VertexMultitextured>();
        private VertexMultitextured[] vertices2 = new VertexMultitextured[0];

        private float calc;

        /// <summary>
        /// Dirt spray mesh, appended by calcDirt2 once in the constructor and drawn in angular
        /// slices by SingleDirt.
        /// </summary>
        private List<VertPosTexNormTan> verticesList3 = new List<VertPosTexNormTan>();
        private VertPosTexNormTan[] vertices3 = new VertPosTexNormTan[0];

        /// <summary>
        /// World scale of the terrain; its X component is also passed to HeightMapInfo as its last
        /// constructor argument.
        /// </summary>
        public Vector3 absoluteWorldScale = new Vector3(1, 1, -1);

        public Innovation.Terrain terrainObect = null;
        public struct missionLevel
        {
            public Vector3 position;
            public Vector3 rotation;
            public float modelScale;
            public Vector3 boxScale;
            public Vector3 offset;
            public string model;
            public string texture;
            public string bump;
            public string target;
            public Vector3 rePosition;
            public string technique;
            public int physics;
            public int explosive;
            public int damage;
            public int avoid;

            /// <summary>
            /// Sets the given scales and asset names, an empty target, zero vectors, technique
            /// "DiffuseSpecular20", damage 4 and avoid 1; physics and explosive start at 0.
            /// </summary>
            public missionLevel(float ms, Vector3 bs, string m, string t, string b)
            {
                modelScale = ms;
                boxScale = bs;
                model = m;
                texture = t;
                bump = b;
                target = "";
                rotation = Vector3.Zero;
                position = Vector3.Zero;
                offset = Vector3.Zero;
                rePosition = Vector3.Zero;
                technique = "DiffuseSpecular20";
                physics = 0;
                explosive = 0;
                damage = 4;
                avoid = 1;
            }
        }
        /// <summary>
        /// Groups a loaded model with its textures, bump texture, effect, placement and scale.
        /// </summary>
        public struct buildingModel
        {
            public Vector3 Position;
            public Vector3 Scale;
            public Model ourModels;
            public Texture2D[] ourTextures;
            public Texture2D bumpTexture;
            public Effect ourEffects;
            public float modelScale;
            public int currentBuilding;
            public string target;
            public string technique;
            public string[] textureFiles;
        }
        public delegate void Warning();

        /// <summary>
        /// Builds the two per-instance declarations once for the type, so every buffer that setup
        /// creates reuses them.
        /// </summary>
        static TerrainMap()
        {
            instanceVertexDeclaration = new VertexDeclaration
            (
                new VertexElement(0, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 0),
                new VertexElement(16, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 1),
                new VertexElement(32, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 2),
                new VertexElement(48, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 3)
            );

            colorVertexDeclaration = new VertexDeclaration
            (
                new VertexElement(0, VertexElementFormat.Vector4, VertexElementUsage.Color, 0)
            );
        }

        /// <summary>
        /// Loads everything in a fixed order. The lens flare must exist before LoadTextures reads
        /// its light direction and colour, and LoadVertices must fill heightData, shade and
        /// surfaceNormals before HeightMapInfo and the physics terrain are built from them. The
        /// timer starts only after heightMapInfo and quad exist, because passKill reads both.
        /// heightMapInfo2 returns the same object that is kept in the heightMapInfo field.
        /// </summary>
        public TerrainMap(Game game, ContentManager cont, out HeightMapInfo heightMapInfo2, SpriteBatch sb, List<Atv> GameObjects)
        {
            this.game = game;

            Content = cont;

            font = cont.Load<SpriteFont>(@"Font\Texture");
            // The hud texture name ends in the selected item index plus one, so index 0 loads
            // "t1".
            hud = Content.Load<Texture2D>(@"Textures\minis\t" + (OurContent.menuControl.gamePlay.itemList[0].itemSelectionIndex+1));
            spriteBatch = sb;

            ourGameObjects = GameObjects;

            terrainWorld = Matrix.CreateScale(absoluteWorldScale);
            
            terrainEffect = Content.Load<Effect>(@"Effects\TorroBexBumpMapTerrain");
            ourEffect = Content.Load<Effect>(@"Effects\Series4Effects");
            theDirt = Content.Load<Texture2D>(@"Textures\sand2");
            ourEffect.Parameters["xTexture"].SetValue(theDirt);

            skyboxModel = Content.Load<Model>("Skybox/skybox");

            theBox = Content.Load<Model>(@"Models\ig_box");

            // The skybox name picks the glow texture: a name containing "moon" or "Saturn" gets
            // its own glow, and any other name, or no skybox, uses the default component.
            if (OurContent.OldTerrain.skybox != null && OurContent.OldTerrain.skybox.Contains("moon")) lensFlare = new LensFlareComponent(game, "glow2");
            else if (OurContent.OldTerrain.skybox != null && OurContent.OldTerrain.skybox.Contains("Saturn")) lensFlare = new LensFlareComponent(game, "glow3");
            else lensFlare = new LensFlareComponent(game);
            // Registered with the game's component collection; Unload removes it again before
            // disposing it.
            game.Components.Add(lensFlare);
            lensFlare.sunColor = OurContent.OldTerrain.sunColor;
            // The normalised sun position becomes the light direction, and LoadTextures later
            // reads this direction and the sun colour from the lens flare.
            lensFlare.LightDirection = Vector3.Normalize(OurContent.OldTerrain.sunPosition);

            skyboxModel = Content.Load<Model>("Skybox/skybox");
            if (OurContent.OldTerrain.skybox != null) skyboxTexture = Content.Load<TextureCube>("Skybox\\" + OurContent.OldTerrain.skybox);
            else skyboxTexture = Content.Load<TextureCube>(@"Skybox\SkyCubeMap");
            // Each skybox effect gets the cube texture and half the sun colour as its light, set
            // once here; DrawSkyDome only updates the view and projection.
            foreach (ModelMesh mesh in skyboxModel.Meshes)
            {
                foreach(Effect currentEffect in mesh.Effects)
                {
                    currentEffect.Parameters["Texture0"].SetValue(skyboxTexture);
                    currentEffect.Parameters["LightColor"].SetValue(new Vector4(lensFlare.sunColor * 0.5f, 1));
                }
            }

            LoadTextures();

            LoadVertices();

            heightMapInfo = new HeightMapInfo(heightData, surfaceNormals, shade, absoluteWorldScale.X);
            
            SetUpPhysics();

            heightMapInfo2 = heightMapInfo;

            // Each elapse runs UpdateStates, and through it passKill.
            UpdateStatesT = Timer2.TimerGet(1);
            UpdateStatesT.Elapsed += new Timer3.ElapsedEventHandler(UpdateStates);
            UpdateStatesT.Interval = 1;
            UpdateStatesT.Enabled = true;

            // Builds the dirt mesh once. It appends to verticesList3 rather than replacing it, so
            // a second call would double the mesh and change the slices that SingleDirt draws.
            calcDirt2();

            // The fog colour is half the sun colour with full alpha. LoadTextures has already
            // copied GlobalShaderFog.FogColor into the terrain effect, so the terrain effect holds
            // the value from before this line.
            Vector3 fogC = lensFlare.sunColor;
            fogC.X *= 0.5f;
            fogC.Y *= 0.5f;
            fogC.Z *= 0.5f;
            GlobalShaderFog.FogColor = new Color(new Vector4(fogC, 1));

            random = new Random();

            // Four ambient cue slots, named by the mission type followed by 1 to 4. Update starts
            // them at random and fetches a fresh cue each time.
            cues = new TheCues[4];
            for (int i = 0; i < 4; i++)
            {
                cues[i] = new TheCues();
                cues[i].pos = Vector3.Zero;
                cues[i].Orientation = Matrix.Identity;
                cues[i].theCue = OurContent.soundBank.GetCue(OurContent.missionType + (i + 1).ToString());
            }
        }

        /// <summary>
        /// Vertex layout of 44 bytes: position at offset 0, texture coordinates at 12, normal at 20
        /// and tangent at 32. The dirt meshes built in this class leave the normal and tangent at
        /// zero.
        /// </summary>
        public struct VertPosTexNormTan : IVertexType
        {
            public Vector3 Position;
            public Vector2 TexCoords;
            public Vector3 Normal;
            public Vector3 Tangent;
            public static readonly int SizeInBytes = 44;
            public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration
            (
                new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
                new VertexElement(12, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
                new VertexElement(20, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
                new VertexElement(32, VertexElementFormat.Vector3, VertexElementUsage.Tangent, 0)
            );

            public VertPosTexNormTan(Vector3 Position, Vector2 TexCoords, Vector3 Normal, Vector3 Tangent)
            {
                this.Position = Position;
                this.TexCoords = TexCoords;
                this.Normal = Normal;
                this.Tangent = Tangent;
            }
            VertexDeclaration IVertexType.VertexDeclaration { get { return VertexDeclaration; } }
        }

        /// <summary>
        /// Appends an 8 by 8 grid of quads, two triangles each, spanning X 1.5..2.5 and Z
        /// -0.5..0.5, to the same list calcDirt2 uses. Height is (1 - x²)(1 - y²) - 0.05, where x
        /// and y map the cell corner to -1..0.75. Example: the cell at i 0.5, j 0 has x = y = 0 and
        /// height 0.95.
        /// </summary>
        private void calcDirt()
        {
            float h = 0;
            float h1 = 0;
            float h2 = 0;
            float h3 = 0;

            float x = 0;
            float y = 0;
            float y1 = 0;
            float y2 = 0;
            float y3 = 0;

            // 8 rows by 8 columns with 6 vertices each gives 384 vertices. The other three corner
            // heights shift x or y by 0.25, which is one 0.125 cell in the doubled coordinates.
            for (float j = -0.5f; j < 0.5f; j += 0.125f)
            {
                for (float i = 0; i < 1f; i += 0.125f)
                {
                    x = 2*(i - 0.5f);
                    y = 2*(j - (0));
                    h = (-x*x+1)*(-y*y+1) - 0.05f;
                    h1 = (-(x+0.25f)*(x+0.25f) + 1) * (-y*y + 1) - 0.05f;
                    h2 = (-x * x + 1) * (-(y + 0.25f) * (y + 0.25f) + 1) - 0.05f;
                    h3 = (-(x + 0.25f) * (x + 0.25f) + 1) * (-(y + 0.25f) * (y + 0.25f) + 1) - 0.05f;

                    y = j;
                    y1 = j;
                    y2 = j + 0.125f;
                    y3 = j + 0.125f;
                    verticesList3.Add(new VertPosTexNormTan(new Vector3(i+1.5f, h, y + 0), new Vector2(i, j), Vector3.Zero, Vector3.Zero));
                    verticesList3.Add(new VertPosTexNormTan(new Vector3(i+1.5f + 0.125f, h1, y1), new Vector2(i + 0.125f, j), Vector3.Zero, Vector3.Zero));
                    verticesList3.Add(new VertPosTexNormTan(new Vector3(i+1.5f, h2, y2), new Vector2(i, j + 0.125f), Vector3.Zero, Vector3.Zero));

                    verticesList3.Add(new VertPosTexNormTan(new Vector3(i+1.5f, h2, y2), new Vector2(i, j + 0.125f), Vector3.Zero, Vector3.Zero));
                    verticesList3.Add(new VertPosTexNormTan(new Vector3(i+1.5f + 0.125f, h1, y1), new Vector2(i + 0.125f, j), Vector3.Zero, Vector3.Zero));
                    verticesList3.Add(new VertPosTexNormTan(new Vector3(i+1.5f + 0.125f, h3, y3), new Vector2(i + 0.125f, j + 0.125f), Vector3.Zero, Vector3.Zero));
                }
            }

            vertices3 = verticesList3.ToArray();
        }
        /// <summary>
        /// Builds a quarter-disc fan for the dirt spray: 16 radial steps of i in 0..1 by 16 angular
        /// rows of j in 0..1, with j mapped to an angle of 0..90 degrees and each corner placed at
        /// (sin(angle) * i, height, cos(angle) * i). Rows are appended in order of j, 96 vertices
        /// each (16 cells of two triangles), for 1536 in all. SingleDirt relies on that order to
        /// draw angular slices.
        /// </summary>
        private void calcDirt2()
        {
            float h = 0;
            float h1 = 0;
            float h2 = 0;
            float h3 = 0;

            float x = 0;
            float y = 0;
            float y1 = 0;
            float y2 = 0;
            float y3 = 0;

            float sidesTypeMultiplier = 0;

            float[] yAxis1 = new float[4];
            yAxis1[0] = 0;
            yAxis1[1] = 0;
            yAxis1[2] = 0;
            yAxis1[3] = 0;

            float[] yAxis2 = new float[4];
            yAxis2[0] = 0;
            yAxis2[1] = 0;
            yAxis2[2] = 0;
            yAxis2[3] = 0;

            float[] xAxis1 = new float[4];
            xAxis1[0] = 0;
            xAxis1[1] = 0;
            xAxis1[2] = 0;
            xAxis1[3] = 0;

            float[] xAxis2 = new float[4];
            xAxis2[0] = 0;
            xAxis2[1] = 0;
            xAxis2[2] = 0;
            xAxis2[3] = 0;

            // 16 divisions per axis with a step of 1/16, which a float represents exactly, so both
            // loops run exactly 16 times.
            float sort = 16;
            float sides = 4;
            for (float j = 0; j < 1f; j += 1.0f / sort)
            {
                for (float i = (0); i < 1f; i += 1.0f / sort)
                {
                    sidesTypeMultiplier = 0;
                    // In the first and last quarter of the angle range, the height varies with
                    // angle: x runs over -1..0 in the first quarter (4j - 1) and over 0..0.75 in
                    // the last (4j - 3). A multiplier of 4 places the neighbouring corner 4/16 =
                    // 0.25 further on. In the middle half, x stays 0 and the multiplier is 0, so
                    // the height depends only on the radius.
                    if (j < 1.0f / sides)
                    {
                        x = 2 * (j * (sides / 2f) - 0.5f);
                        sidesTypeMultiplier = sides;
                    }
                    else if (j >= 1f - 1.0f / sides)
                    {
                        x = 2 * (j * (sides / 2f) - 0.5f * (sides - 1));
                        sidesTypeMultiplier = sides;
                    }
                    else x = 0;
                    y = 2 * (i - 0.5f);
                    // Height is (1 - x²)(1 - y²) - 0.5 with y = 2(i - 0.5). In the middle rows it
                    // is 0.5 at radius 0.5 and -0.5 at radius 0. h2 and h3 shift y by 2/16, one
                    // radial step in the doubled coordinates.
                    h = (-x * x + 1) * (-y * y + 1) - 0.5f;
                    h1 = (-(x + sidesTypeMultiplier * 1.0f / sort) * (x + sidesTypeMultiplier * 1.0f / sort) + 1) * (-y * y + 1) - 0.5f;
                    h2 = (-x * x + 1) * (-(y + 2.0f / sort) * (y + 2.0f / sort) + 1) - 0.5f;
                    h3 = (-(x + sidesTypeMultiplier * 1.0f / sort) * (x + sidesTypeMultiplier * 1.0f / sort) + 1) * (-(y + 2.0f / sort) * (y + 2.0f / sort) + 1) - 0.5f;                        

                    // y, y1, y2 and y3 are reused here as the X coordinates of the corners (i, j),
                    // (i, j + 1), (i + 1, j) and (i + 1, j + 1), in step units.
                    y = 1 * (float)Math.Sin(j * MathHelper.PiOver2) * i;
                    y1 = 1 * (float)Math.Sin((j + 1.0f / sort) * MathHelper.PiOver2) * i;
                    y2 = 1 * (float)Math.Sin(j * MathHelper.PiOver2) * (i + 1.0f / sort);
                    y3 = 1 * (float)Math.Sin((j + 1.0f / sort) * MathHelper.PiOver2) * (i + 1.0f / sort);

                    // x is reused for the four corner Z coordinates, stored in slots 0 to 3 of the
                    // axis arrays; only yAxis1[0], yAxis1[1], xAxis1[2] and xAxis2[3] are read
                    // when the vertices are added.
                    x = (float)Math.Cos(j * MathHelper.PiOver2) * i;
                    yAxis1[0] = x;
                    xAxis1[0] = x;

                    x = (float)Math.Cos((j + (1.0f / sort)) * MathHelper.PiOver2) * i;
                    yAxis1[1] = x;
                    xAxis2[1] = x;

                    x = (float)Math.Cos(j * MathHelper.PiOver2) * (i + 1f / sort);
                    yAxis2[2] = x;
                    xAxis1[2] = x;

                    x = (float)Math.Cos((j + (1.0f / sort)) * MathHelper.PiOver2) * (i + 1f / sort);
                    yAxis2[3] = x;
                    xAxis2[3] = x;

                    // Texture U is the radius scaled by 0.1, and V is the angle fraction. Each
                    // cell adds the triangles (i, j), (i, j+1), (i+1, j) and (i+1, j), (i, j+1),
                    // (i+1, j+1).
                    verticesList3.Add(new VertPosTexNormTan(new Vector3(y, h, yAxis1[0]), new Vector2(i * 0.1f, j), Vector3.Zero, Vector3.Zero));
                    verticesList3.Add(new VertPosTexNormTan(new Vector3(y1, h1, yAxis1[1]), new Vector2(i * 0.1f, j + (1.0f / sort)), Vector3.Zero, Vector3.Zero));
                    verticesList3.Add(new VertPosTexNormTan(new Vector3(y2, h2, xAxis1[2]), new Vector2((i + 1f / sort) * 0.1f, j), Vector3.Zero, Vector3.Zero));

                    verticesList3.Add(new VertPosTexNormTan(new Vector3(y2, h2, xAxis1[2]), new Vector2((i + 1f / sort) * 0.1f, j), Vector3.Zero, Vector3.Zero));
                    verticesList3.Add(new VertPosTexNormTan(new Vector3(y1, h1, yAxis1[1]), new Vector2(i * 0.1f, j + (1.0f / sort)), Vector3.Zero, Vector3.Zero));
                    verticesList3.Add(new VertPosTexNormTan(new Vector3(y3, h3, xAxis2[3]), new Vector2((i + 1f / sort) * 0.1f, j + 1.0f / sort), Vector3.Zero, Vector3.Zero));
                }
            }

            vertices3 = verticesList3.ToArray();
        }

        /// <summary>
        /// Builds the full vertex grid and then the patch grid, in order: heights and shade from
        /// the image, texture weights and track carving, one index strip for the whole grid, and
        /// then normals over that strip, which also copy shade into the vertices. Patches are cut
        /// only after all of this, because each one copies finished vertices out of
        /// terrainVertices.
        /// </summary>
        private void LoadVertices()
        {
            action = "nothing";

            basicEffect = OurContent.bumpmapEffect.Clone();

            heightMap = Content.Load<Texture2D>(@"Terrain\" + OurContent.OldTerrain.itemText);
            terrainWidth = heightMap.Width;
            terrainLength = heightMap.Height;

            surfaceNormals = new Vector3[terrainWidth, terrainLength];
            shade = new float[terrainWidth, terrainLength];
            // LoadHeightData writes into the heightData field as well as returning it, so the
            // field must be allocated first.
            heightData = new float[terrainWidth, terrainLength];
            heightData = LoadHeightData(heightMap);

            terrainVertices = new VertexMultitextured[terrainWidth * terrainLength];
            SetUpTerrainVertices();
            terrainIndices = SetUpTerrainIndices(terrainWidth, terrainLength);
            terrainVertices = CalculateNormals(terrainVertices, terrainIndices);

            // Columns from quadDivX * quadTreeSizeX + 1 onward fall in no patch; a 515-wide map
            // leaves columns 513 and 514 out.
            quadTreeSizeX = terrainWidth / quadDivX;
            quadTreeSizeY = terrainLength / quadDivY;

            // isBillboard values 1 and 2 choose two texture sets, and any other value leaves the
            // textures as loaded; calcQuad creates billboards only when isBillboard is above 0.
            theB = Content.Load<Effect>(@"Effects\Billboard");
            if (OurContent.OldTerrain.isBillboard == 1)
            {
                theB.Parameters["Texture"].SetValue(Content.Load<Texture2D>(@"Textures\billboard\f1"));
                theB.Parameters["Texture2"].SetValue(Content.Load<Texture2D>(@"Textures\billboard\tree01S"));
                theB.Parameters["Texture3"].SetValue(Content.Load<Texture2D>(@"Textures\billboard\f3"));
                theB.Parameters["Texture4"].SetValue(Content.Load<Texture2D>(@"Textures\billboard\tree35S"));
                theB.Parameters["Texture5"].SetValue(Content.Load<Texture2D>(@"Textures\billboard\f5"));
            }
            else if (OurContent.OldTerrain.isBillboard == 2)
            {
                theB.Parameters["Texture"].SetValue(Content.Load<Texture2D>(@"Textures\billboard\f2"));
                theB.Parameters["Texture2"].SetValue(Content.Load<Texture2D>(@"Textures\billboard\tree35S"));
                theB.Parameters["Texture3"].SetValue(Content.Load<Texture2D>(@"Textures\billboard\grass"));
                theB.Parameters["Texture4"].SetValue(Content.Load<Texture2D>(@"Textures\billboard\kelapa"));
                theB.Parameters["Texture5"].SetValue(Content.Load<Texture2D>(@"Textures\billboard\leaf2"));
            }
            theB.Parameters["LightColor"].SetValue(OurContent.OldTerrain.sunColor);
            theB.Parameters["LightDirection"].SetValue(-OurContent.OldTerrain.sunPosition);
            theB.Parameters["BillboardWidth"].SetValue(1);
            theB.Parameters["BillboardHeight"].SetValue(1);
            theB.Parameters["WindTime"].SetValue(0);
            // Adds one row and one column on each side, so an 8 by 8 core becomes a 10 by 10
            // array.
            quad = new terrainTree[quadDivX + 2 * sideDepth, quadDivY + 2 * sideDepth];

            // Core patches: array index i reads source patch i - sideDepth, and extra moves pos
            // back one patch so that pos is the patch's real world centre. Example with 64-cell
            // patches: index 1 reads cells 0..64 and gets pos.X 32.
            for (int i = sideDepth; i < quadDivX + sideDepth; i++)
            {
                for (int j = sideDepth; j < quadDivY + sideDepth; j++)
                {
                    calcQuad(i, j, -sideDepth, -sideDepth, new Vector3(-quadTreeSizeX, 0, -quadTreeSizeY));
                    quad[i, j].place = new Vector4(0, 0, 0, 0);
                }
            }

            // Column 0 copies the last source column (0 + quadDivX - 1) shifted by -(terrainWidth
            // - 1), and column quadDivX + 1 copies source column 0 shifted by +(terrainWidth - 1).
            // Rows keep the -sideDepth shift, so row j reads source row j - 1, as in the core.
            for (int j = 1; j < quadDivY + 1; j++)
            {
                calcQuad(0, j, quadDivX-1, -sideDepth, new Vector3(0, 0, 0));
                quad[0, j].place = new Vector4(-terrainWidth + 1, 0, 0, 0);

                calcQuad(quadDivX + 1, j, -1 - quadDivX, -sideDepth, new Vector3(0, 0, 0));
                quad[quadDivX + 1, j].place = new Vector4(terrainWidth - 1, 0, 0, 0);
            }

            // Top and bottom rows work the same way along Z. place.Z is positive for row 0 because
            // vertex Z is stored as -y, so moving the last source row in front of row 0 means
            // adding terrainLength - 1 in vertex space.
            for (int i = 1; i < quadDivX + 1; i++)
            {
                calcQuad(i, 0, -sideDepth, quadDivY - 1, new Vector3(0, 0, 0));
                quad[i, 0].place = new Vector4(0, 0, terrainLength - 1, 0);

                calcQuad(i, quadDivY + 1, -sideDepth, -1 - quadDivY, new Vector3(0, 0, 0));
                quad[i, quadDivY + 1].place = new Vector4(0, 0, -terrainLength + 1, 0);
            }

            // Each corner ring patch is a struct copy of the diagonally opposite core patch, so it
            // shares that patch's GPU buffers and billboard; only pos, HiPos and place are
            // shifted, by both edge offsets. Update never changes their visible flag, which stays
            // false from calcQuad.
            quad[0, 0] = quad[quadDivX, quadDivY];
            quad[0, 0].pos = quad[0, 0].pos + new Vector3(-terrainWidth + 1, 0, -terrainLength + 1);
            quad[0, 0].HiPos = quad[0, 0].HiPos + new Vector3(-terrainWidth + 1, 0, -terrainLength + 1);
            quad[0, 0].place = new Vector4(-terrainWidth + 1, 0, terrainLength - 1, 0);

            quad[quadDivX + 1, quadDivY + 1] = quad[1, 1];
            quad[quadDivX + 1, quadDivY + 1].pos = quad[quadDivX + 1, quadDivY + 1].pos + new Vector3(terrainWidth - 1, 0, terrainLength - 1);
            quad[quadDivX + 1, quadDivY + 1].HiPos = quad[quadDivX + 1, quadDivY + 1].HiPos + new Vector3(terrainWidth - 1, 0, terrainLength - 1);
            quad[quadDivX + 1, quadDivY + 1].place = new Vector4(terrainWidth - 1, 0, -terrainLength + 1, 0);

            quad[quadDivX + 1, 0] = quad[1, quadDivY];
            quad[quadDivX + 1, 0].pos = quad[quadDivX + 1, 0].pos + new Vector3(terrainWidth - 1, 0, -terrainLength + 1);
            quad[quadDivX + 1, 0].HiPos = quad[quadDivX + 1, 0].HiPos + new Vector3(terrainWidth - 1, 0, -terrainLength + 1);
            quad[quadDivX + 1, 0].place = new Vector4(terrainWidth - 1, 0, terrainLength - 1, 0);

            quad[0, quadDivY + 1] = quad[quadDivX, 1];
            quad[0, quadDivY + 1].pos = quad[0, quadDivY + 1].pos + new Vector3(-terrainWidth + 1, 0, terrainLength - 1);
            quad[0, quadDivY + 1].HiPos = quad[0, quadDivY + 1].HiPos + new Vector3(-terrainWidth + 1, 0, terrainLength - 1);
            quad[0, quadDivY + 1].place = new Vector4(-terrainWidth + 1, 0, -terrainLength + 1, 0);
        }
 
        /// <summary>
        /// Builds patch quad[x, y] from source patch (x + sideDepthX, y + sideDepthY). It copies a
        /// block of quadTreeSizeX + 1 by quadTreeSizeY + 1 vertices, so neighbouring patches share
        /// their border row and column. Example with 64-cell patches: x = 2 with sideDepthX = -1
        /// copies columns 64..128. extra is added only to pos and HiPos; the vertex data is not
        /// moved.
        /// </summary>
        private void calcQuad(int x, int y, int sideDepthX, int sideDepthY, Vector3 extra)
        {
            quad[x, y].visible = false;
            quad[x, y].changed = true;
            quad[x, y].takeDown = false;
            quad[x, y].pos = new Vector3((x) * quadTreeSizeX + quadTreeSizeX * 0.5f, 0, (y) * quadTreeSizeY + quadTreeSizeY * 0.5f) + extra;

            // GetTerrainVertices only ever raises hiPos, so clearing it first keeps the previous
            // patch's peak out of this one.
            hiPos = Vector3.Zero;
            quad[x, y].tVertices = GetTerrainVertices((x + sideDepthX) * quadTreeSizeX, (y + sideDepthY) * quadTreeSizeY, (x + sideDepthX) * quadTreeSizeX + quadTreeSizeX + 1, (y + sideDepthY) * quadTreeSizeY + quadTreeSizeY + 1);
            // The index strip depends only on the patch size, so every patch gets an identical
            // copy.
            quad[x, y].tIndices = SetUpTerrainIndices(quadTreeSizeX + 1, quadTreeSizeY + 1);

            // Vertex Z is -y; negating it puts HiPos in the same world coordinates as pos.
            hiPos.Z *= -1;
            quad[x, y].HiPos = hiPos + extra;

            quad[x, y].terrainVertexBuffer = new VertexBuffer(
                                                    game.GraphicsDevice,
                                                    typeof(VertexMultitextured),
                                                    quad[x, y].tVertices.Length,
                                                    BufferUsage.WriteOnly);

            quad[x, y].terrainVertexBuffer.SetData(quad[x, y].tVertices);

            quad[x, y].terrainIndexBuffer = new IndexBuffer(
                                                game.GraphicsDevice,
                                                IndexElementSize.ThirtyTwoBits,
                                                quad[x, y].tIndices.Length,
                                                BufferUsage.WriteOnly);

            quad[x, y].terrainIndexBuffer.SetData(quad[x, y].tIndices);

            // Each build entry's height is set from heightData at its X, Z cell before the
            // distance test, so the level data is rewritten on every call. A type-1 entry within
            // 25 units horizontally of the point (x * quadTreeSizeX, y * quadTreeSizeY), which
            // uses the array index, gives the patch one Billboards object. Later matches are
            // ignored because the field is then no longer null.
            if (OurContent.OldTerrain.isBillboard > 0)
            {
                for (int i = 0; i < OurContent.OldTerrain.build.Length; i++)
                {
                    OurContent.OldTerrain.build[i].theData.Y = heightData[(int)OurContent.OldTerrain.build[i].theData.X, (int)OurContent.OldTerrain.build[i].theData.Z];
                    if (quad[x, y].billboard == null && Vector3.DistanceSquared(OurContent.OldTerrain.build[i].theData, new Vector3(x * quadTreeSizeX, OurContent.OldTerrain.build[i].theData.Y, y * quadTreeSizeY)) < 25 * 25
                    && OurContent.OldTerrain.build[i].type == 1)
                    {
                        quad[x, y].billboard = new Billboards(ref theB, game.GraphicsDevice, Content, quad[x, y].tVertices,
                            new Vector4(x, y, quadTreeSizeX, quadTreeSizeY), OurContent.OldTerrain.build[i].theData.Y);
                    }
                }
            }
        }

        private void LoadT(string theName)
        {
            
        }
        /// <summary>
        /// Encodes the grid into the height-map texture and saves it as a PNG under the content
        /// root. Heights are multiplied by 5, undoing the 0.2 scale that LoadHeightData applies, so
        /// a stored 40 becomes 200 in red and green. Blue repeats the height unless action is
        /// "finish", in which case it carries shade, clamped to 0..1, as 0..255.
        /// </summary>
        private void SaveT(string theName)
        {
            Color[] retrievedColor = new Color[terrainWidth * terrainLength];
            for (int i = 0; i < terrainWidth; i++)
            {
                for (int j = 0; j < terrainLength; j++)
                {
                    float f = heightData[i, j] * 5;
                    float g = f;
                    if (action == "premake") g = f;
                    if (action == "finish") g = MathHelper.Clamp(shade[i, j], 0, 1) * 255;

                    retrievedColor[i + j * terrainWidth].R = (byte)f;
                    retrievedColor[i + j * terrainWidth].B = (byte)g;
                    retrievedColor[i + j * terrainWidth].G = (byte)f;
                    retrievedColor[i + j * terrainWidth].A = (byte)255;
                }
            }

            heightMap.SetData(retrievedColor);
            if (!Directory.Exists(Content.RootDirectory + @"/DataTest/textures"))
            {
                Directory.CreateDirectory(Content.RootDirectory + @"/DataTest/textures");
            }
            FileStream testStream = File.Open(Content.RootDirectory + @"/DataTest/textures/" + theName + ".png", FileMode.Create);
            heightMap.SaveAsPng(testStream, terrainWidth, terrainLength);
            testStream.Close();
        }

        /// <summary>
        /// Fetches the camera service used by the draw and update code, and builds the physics
        /// terrain from heightData if none exists yet.
        /// </summary>
        private void SetUpPhysics()
        {
            camera = Innovation.Engine.Services.GetService<Innovation.Camera>();

            if (terrainObect == null) terrainObect = new Innovation.Terrain(heightData, null);
        }

        /// <summary>
        /// Treats indices as a triangle strip: each three consecutive indices form a triangle, with
        /// alternating winding, so every second face normal is negated before it is added to its
        /// three vertices. The sums are then normalised into smooth vertex normals. These are
        /// written to surfaceNormals at i % terrainWidth, i / terrainWidth, so only the full grid
        /// array may be passed in.
        /// </summary>
        private VertexMultitextured[] CalculateNormals(VertexMultitextured[] vertices, int[] indices)
        {
            for (int i = 0; i < vertices.Length; i++)
                vertices[i].Normal = new Vector3(0, 0, 0);

            bool invert = false;

            for (int i = 2; i < indices.Length; i++)
            {
                Vector3 v1 = vertices[indices[i - 1]].Position - vertices[indices[i]].Position;

                Vector3 v2 = vertices[indices[i - 2]].Position - vertices[indices[i]].Position;

                Vector3 normal = Vector3.Cross(v1, v2); //normal vector
                normal.Normalize();
                if (invert)
                    normal *= -1;

                // A triangle with a repeated index, as where the strip turns between rows, has a
                // zero cross product that normalises to NaN, and it is skipped.
                if (!float.IsNaN(normal.X))
                {
                    vertices[indices[i]].Normal += normal;
                    vertices[indices[i - 1]].Normal += normal;
                    vertices[indices[i - 2]].Normal += normal;
                }

                invert = !invert;
            }

            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i].Normal.Normalize();

                surfaceNormals[i % terrainWidth, i / terrainWidth] = vertices[i].Normal;
                // This replaces the markers that SetUpTerrainVertices kept in vertex shade (0, 0.5
                // and 1 for track cells) with the lighting shade read from the image.
                vertices[i].shade = shade[i % terrainWidth, i / terrainWidth];
            }

            // Sun lighting and shadows run only when action lacks "nothing". On the path through
            // LoadVertices it is "nothing", so the shade from the image is kept.
            if (!action.Contains("nothing"))
            {
                // The light direction is steepened by a factor of 1.5 in Y for this pass and
                // restored at the end; both steps change the lens flare's own field.
                lensFlare.LightDirection.Y *= 1.5f;

                for (int i = 0; i < vertices.Length; i++)
                {
                    // Shade is the dot product of the light direction with the normal bent halfway
                    // toward the light, clamped to 0..1; vertices with a first-layer weight above
                    // 0.1 use the unbent normal. Example: a normal facing the light gives 1, and
                    // one at right angles to it gives about 0.71.
                    Vector3 forWard = (Vector3.Normalize(vertices[i].Normal + 1 * Vector3.Normalize(-lensFlare.LightDirection * absoluteWorldScale)));
                    if (vertices[i].TexWeights.X > 0.1f) forWard = vertices[i].Normal;
                    vertices[i].shade = (MathHelper.Clamp(Vector3.Dot(forWard, Vector3.Normalize(-lensFlare.LightDirection * absoluteWorldScale)), 0, 1));
                }

                Vector3 theDir = -lensFlare.LightDirection;

                // Shadow march: from each vertex, step one unit at a time toward the light while
                // inside the grid, keeping the largest amount by which the terrain rises above the
                // ray. Above 2 units the shade drops to a tenth; otherwise it is scaled by 1 -
                // min(excess, 1.8) / 2, so an excess of 1 halves it.
                for (int i = 0; i < vertices.Length; i++)
                {
                    Vector3 nDir = Vector3.Normalize(theDir);
                    Vector3 newPosition = vertices[i].Position * absoluteWorldScale;
                    float theMax = 0;
                    while (newPosition.X > 0 && newPosition.X < terrainWidth && newPosition.Z > 0 && newPosition.Z < terrainLength)
                    {
                        if (heightData[(int)newPosition.X, (int)newPosition.Z] - newPosition.Y > theMax)
                        {
                            theMax = heightData[(int)newPosition.X, (int)newPosition.Z] - newPosition.Y;
                        }
                        newPosition += nDir;
                    }

                    if (theMax > 2.0f)
                    {
                        vertices[i].shade *= 0.1f;
                    }
                    else if (theMax > 0)
                    {
                        vertices[i].shade *= 1 - MathHelper.Clamp(theMax, 0, 1.8f) * 0.5f;
                    }
                }

                // A 3 by 3 blur on interior cells: the cell counts 0.25 and each of its eight
                // neighbours 0.125, for a total weight of 1.25. It works in place, so cells later
                // in the loop see neighbours that are already blurred. Example: a uniform 0.8
                // gives 0.2 + 0.8 = 1.0 before the clamp and the sun-strength scaling.
                for (int i = 0; i < terrainWidth; i++)
                {
                    for (int j = 0; j < terrainLength; j++)
                    {
                        if (i > 0 && i < terrainWidth - 1 && j > 0 && j < terrainLength - 1)
                        {
                            vertices[i + j * terrainWidth].shade = (vertices[i + j * terrainWidth].shade * 0.25f) + (vertices[i + 1 + (j + 1) * terrainWidth].shade
                                                                + vertices[i - 1 + (j + 1) * terrainWidth].shade
                                                                + vertices[i + 1 + (j - 1) * terrainWidth].shade
                                                                + vertices[i - 1 + (j - 1) * terrainWidth].shade
                                                                + vertices[i + (j + 1) * terrainWidth].shade
                                                                + vertices[i + (j - 1) * terrainWidth].shade
                                                                + vertices[i + 1 + j * terrainWidth].shade
                                                                + vertices[i - 1 + j * terrainWidth].shade) * 0.125f;

                            vertices[i + j * terrainWidth].shade = MathHelper.Clamp(1.00f * vertices[i + j * terrainWidth].shade, 0.2f, 1.0f) * OurContent.OldTerrain.sunColor.Length();

                            // Border cells are skipped here, so their shade entries keep the value
                            // from the image.
                            shade[i, j] = vertices[i + j * terrainWidth].shade;
                        }
                    }
                }

                lensFlare.LightDirection.Y /= 1.5f;
            }


            return vertices;
        }

        /// <summary>
        /// Reads height from the red channel (scaled by 0.2, so 0..51) and base shade from the blue
        /// channel, clamped to at least 0.15. The edges are blended in a second pass, once every
        /// cell is read; because that pass works in place, reads of mirrored cells can see values
        /// that were already blended.
        /// </summary>
        private float[,] LoadHeightData(Texture2D heightMap)
        {
            float minimumHeight = 1;
            float maximumHeight = 1;

            Color[] heightMapColors = new Color[terrainWidth * terrainLength];
            heightMap.GetData(heightMapColors);

            for (int x = 0; x < terrainWidth; x++)
                for (int y = 0; y < terrainLength; y++)
                {
                    if (x <= 50 || x >= terrainWidth - 51 || y <= 50 || y >= terrainLength - 51)
                    {
                        minimumHeight = 1;
                        maximumHeight = 1;
                        if (x <= 50) minimumHeight = x / 50.0f;
                        if (x >= terrainWidth - 51) minimumHeight = (terrainWidth - 1 - x) / 50.0f;
                        if (y <= 50) maximumHeight = y / 50.0f;
                        if (y >= terrainLength - 51) maximumHeight = (terrainLength - 1 - y) / 50.0f;
                    }

                    heightData[x, y] = heightMapColors[x + y * terrainWidth].R;
                    heightData[x, y] *= 0.2f;

                    shade[x,y] = MathHelper.Clamp(heightMapColors[x + y * terrainWidth].B / 255f, 0.15f, 1);
                }

            for (int x = 0; x < terrainWidth; x++)
                for (int y = 0; y < terrainLength; y++)
                {
                    // Only cells in the last 21 columns or rows are blended. minimumHeight and
                    // maximumHeight here are the weights, out of 21, given to the mirrored column
                    // and row: 21 at the far edge, falling by one per cell to 1 at terrainWidth -
                    // 21. A cell that is also within 20 of the near edge adds 21 - x, which is how
                    // the near end of a far row is weighted.
                    if (x >= terrainWidth - 21 || y >= terrainLength - 21)
                    {
                        minimumHeight = 0;
                        maximumHeight = 0;
                        if (x <= 20) minimumHeight += 21 - x;
                        if (x >= terrainWidth - 21) minimumHeight += 21 - (terrainWidth - 1 - x);
                        if (y <= 20) maximumHeight += 21 - y;
                        if (y >= terrainLength - 21) maximumHeight += 21 - (terrainLength - 1 - y);

                        // Example for a 512-wide map: x = 511 gets weight 21 and takes
                        // heightData[0, y] entirely, while x = 501 gets 11 and mixes 10/21 of
                        // itself with 11/21 of column 10. This makes the far edge match the near
                        // edge, so ring copies placed terrainWidth - 1 away join without a step.
                        heightData[x, y] = heightData[x,y] * (21f - minimumHeight) / 21.0f + heightData[terrainWidth - x - 1, y] * minimumHeight / 21.0f;
                        heightData[x, y] = heightData[x, y] * (21f - maximumHeight) / 21.0f + heightData[x, terrainLength - y - 1] * maximumHeight / 21.0f;
                    }
                }

            return heightData;
        }

        /// <summary>
        /// Writes a curved ridge into heightData. Along X the height follows (1 - f_x²) * 12.5,
        /// with f_x running from about 1 to -1 across the map, and the ridge line swings in Z by
        /// sin(pi * f_x) times 0.225 of the map length. Away from the line the height falls
        /// linearly, reaching zero 50 cells out on one side and 100 cells out on the far side,
        /// where the falloff rate is halved.
        /// </summary>
        private void createDune2()
        { 
            float h = 0;
            float radius = 0;
            float distance = 0;

            Vector2 oPosition = Vector2.Zero;
            float width = 1;
            float height = 50.0f * 0.25f;
            float dis = terrainLength * 0.225f;

            Vector2 centre = new Vector2(terrainWidth * 0.5f, terrainLength * 0.5f);
            for (int i = 0; i < terrainWidth; i++)
            {
                float f_x = 2*(centre.X - oPosition.X) / (float)terrainWidth;
                oPosition.X = i;
                h = (1 - f_x * f_x);
                distance = (float)Math.Sin(MathHelper.Pi * width * f_x) * dis;
                for (int j = 0; j < terrainLength; j++)
                {
                    float hMod = 0.25f;
                    oPosition.Y = j;
                    if (centre.Y + distance - j < 0) hMod = 0.25f * 0.5f;

                    radius = MathHelper.Clamp(hMod * Math.Abs((centre.Y + distance - j)), 0, height) / (float)height;
                    heightData[i, j] = h * height * (1 - radius);
                }
            }
        }

        /// <summary>
        /// Writes a single plateau at the map centre into heightData. Within 30% of the radius, a
        /// quarter of the map width, the height is 150; from there out to the radius it falls
        /// linearly from 52.5 to 0, and beyond the radius it is 0. Example for a 512-wide map: the
        /// radius is 128, and the flat top reaches 38.4 cells from the centre.
        /// </summary>
        private void createDune()
        {
            float freq = 1.0f;
            float h = 0;
            float radius = 0.25f * terrainWidth * freq;
            float distance = 0;
            float height = (150) * freq;

            Vector2 centre = new Vector2(terrainWidth * 0.5f, terrainLength * 0.5f);
            Vector2 oPosition = Vector2.Zero;
            for (int i = 0; i < terrainWidth; i++)
            {
                for (int j = 0; j < terrainLength; j++)
                {
                    distance = 0;
                    oPosition.X = i;
                    oPosition.Y = j;
                    h = Vector2.Distance(centre, oPosition);
                    if (h < radius)
                    {
                        if (h < radius * 0.3f)
                        {
                            distance = height;
                        }
                        else
                        {
                            distance = (radius - h) / radius * height * 0.5f;
                        }
                    }
                    heightData[i, j] = distance;
                }
            }
        }

        /// <summary>
        /// Catmull-Rom interpolation per component: amount 0 returns v2 and amount 1 returns v3,
        /// while v1 and v4 shape the tangents.
        /// </summary>
        private Vector3 CR3D(Vector3 v1, Vector3 v2, Vector3 v3, Vector3 v4, float amount)
        {
            Vector3 result = new Vector3();

            result.X = MathHelper.CatmullRom(v1.X, v2.X, v3.X, v4.X, amount);
            result.Y = MathHelper.CatmullRom(v1.Y, v2.Y, v3.Y, v4.Y, amount);
            result.Z = MathHelper.CatmullRom(v1.Z, v2.Z, v3.Z, v4.Z, amount);

            return result;
        }

        /// <summary>
        /// Samples the Catmull-Rom segment from v2 toward v3 at about dis points per unit of their
        /// distance, starting at v2 and stopping before v3, which the next segment supplies.
        /// Example: a distance of 10.5 with dis 1 gives 10.5 steps and 11 points. If v2 equals v3
        /// the step size is infinite, so the list holds v2 alone.
        /// </summary>
        private List<Vector3> InterpolateCR(Vector3 v1, Vector3 v2, Vector3 v3, Vector3 v4, float dis)
        {
            List<Vector3> list = new List<Vector3>();
            float steps = Vector3.Distance(v3, v2) * dis;
            for (float amount = 0; amount < 1; amount += 1.0f / steps)
            {
                Vector3 point = CR3D(v1, v2, v3, v4, amount);
                list.Add(point);
            }
            return list;
        }

        /// <summary>
        /// Joins every base point into a closed curve: segment i runs from point i to point i + 1,
        /// using the points before and after as Catmull-Rom controls. Indices wrap, so the last
        /// segment returns to the first point, and an empty list gives an empty result.
        /// </summary>
        private List<Vector3> GenerateTrackPoints(List<Vector3> basePoints, float dis)
        {
            List<Vector3> allPoints = new List<Vector3>();

            for (int i = 0; i < basePoints.Count; i++)
            {
                // C#'s % keeps the sign of the dividend, so (0 - 1) % n is -1; the check replaces
                // it with the last index.
                int previous = (i - 1) % basePoints.Count;
                if (i == 0) previous = basePoints.Count - 1;
                int current = i % basePoints.Count;
                int next = (i + 1) % basePoints.Count;
                int afterNext = (i + 2) % basePoints.Count;

                List<Vector3> part = InterpolateCR(basePoints[previous], basePoints[current], basePoints[next], basePoints[afterNext], dis);
                allPoints.AddRange(part);
            }
            return allPoints;
        }

        /// <summary>
        /// Roughly the mean of the 3 by 3 block around (x, z), read from the current vertex
        /// heights. Callers change terrainVertices in place, so neighbours already smoothed in the
        /// same pass feed into the result.
        /// </summary>
        private float SmoothedHeight(int x, int z)
        {
            return terrainVertices[x + z * terrainWidth].Position.Y * 0.11111f
                + (terrainVertices[x + 1 + (z + 1) * terrainWidth].Position.Y
                + terrainVertices[x - 1 + (z + 1) * terrainWidth].Position.Y
                + terrainVertices[x + 1 + (z - 1) * terrainWidth].Position.Y
                + terrainVertices[x - 1 + (z - 1) * terrainWidth].Position.Y
                + terrainVertices[x + (z + 1) * terrainWidth].Position.Y
                + terrainVertices[x + (z - 1) * terrainWidth].Position.Y
                + terrainVertices[x + 1 + z * terrainWidth].Position.Y
                + terrainVertices[x - 1 + z * terrainWidth].Position.Y) * 0.1111f;
        }

        /// <summary>
        /// Builds terrainVertices in four passes and rewrites heightData to match: height-banded
        /// texture weights for every cell, a closed track carved along the spline through
        /// level.floor, ramps raised for type-0 build entries, and a final pass that copies heights
        /// back, smooths the track and retiles the texture coordinates. On the first build it also
        /// scales the floor points to the map and resamples them along the finished track. Vertex
        /// shade serves as a marker throughout: 0 where the track never reached, 0.5 for the track
        /// strip and 1 for its core.
        /// </summary>
        private void SetUpTerrainVertices()
        {
            menuControl.missionLevel level = OurContent.OldTerrain;

            for (int x = 0; x < terrainWidth; x++)
            {
                for (int y = 0; y < terrainLength; y++)
                {
                    int index = x + y * terrainWidth;

                    // Texture layers repeat in bands of 6*bandHeight in height. When tileSizeMod
                    // is 2 or more, it is reduced by 2 here and after the track is carved. A
                    // modifier of 0 (tileSizeMod 0 or 2) gives one endless band, so the first
                    // layer covers every height; the band is kept finite so the weights stay
                    // numbers.
                    float bandHeight = 12f / level.tileSizeMod;
                    if (level.tileSizeMod >= 2) bandHeight = 12f / (level.tileSizeMod - 2);
                    if (float.IsInfinity(bandHeight)) bandHeight = float.MaxValue / 12;
                    float band = heightData[x, y] % (6 * bandHeight);

                    terrainVertices[index].shade = 0;
                    terrainVertices[index].Position = new Vector3(x, heightData[x, y], -y);

                    terrainVertices[index].TextureCoordinate.X = terrainVertices[index].Position.X / 10.0f;
                    terrainVertices[index].TextureCoordinate.Y = terrainVertices[index].Position.Z / 10.0f;
                    terrainVertices[index].TextureCoordinate.Z = 0;
                    terrainVertices[index].TextureCoordinate.W = 0;

                    // Layer weights are tents centred on multiples of bandHeight within the
                    // six-band cycle, each falling to 0 at one bandHeight from its centre. Y takes
                    // the tents at 0, 3, 6 and 9; Z takes a double-width tent at 2 plus those at
                    // 4, 7 and 10; W takes those at 5, 8 and 11. Example with bandHeight 12: a
                    // height of 30 gives Y 0.5 and Z 0.75, which normalise to about (0, 0.55,
                    // 0.83, 0).
                    terrainVertices[index].TexWeights.Y = MathHelper.Clamp(1.0f - Math.Abs(band - 0) / bandHeight, 0, 1);
                    terrainVertices[index].TexWeights.Z = MathHelper.Clamp(1.0f - Math.Abs(band - bandHeight * 2) / (bandHeight * 2), 0, 1);
                    terrainVertices[index].TexWeights.W = 0;

                    // The tent at 6 sits at the end of the cycle and Y's tent at 0 at its start,
                    // so the weights match on both sides of the wrap.
                    for (int k = 3; k < 12; k++)
                    {
                        float weight = MathHelper.Clamp(1.0f - Math.Abs(band - bandHeight * k) / bandHeight, 0, 1);
                        if (k % 3 == 0) terrainVertices[index].TexWeights.Y += weight;
                        else if (k % 3 == 1) terrainVertices[index].TexWeights.Z += weight;
                        else terrainVertices[index].TexWeights.W += weight;
                    }

                    // X, the first layer, is reserved for the track and is set by the carving
                    // pass. Normalize gives the weights unit length, not a sum of 1.
                    terrainVertices[index].TexWeights.X = 0;
                    terrainVertices[index].TexWeights.Normalize();

                    // A zero specular vector in the level means a fixed 0.75; otherwise each
                    // layer's specular value is weighted by the cell's layer weights.
                    if (level.specular == Vector4.Zero) terrainVertices[index].spec = 0.75f;
                    else terrainVertices[index].spec = Vector4.Dot(terrainVertices[index].TexWeights, level.specular);
                }
            }

            // A negative Y in level.position reverses the floor points and is then made positive,
            // so a later build with the same level does not reverse them again.
            if ((int)level.position.Y < 0)
            {
                Array.Reverse(level.floor);
                level.position.Y *= -1;
            }

            List<Vector3> basePoints = new List<Vector3>();
            List<Vector3> trackPoints = new List<Vector3>();
            // level.position X and Z give the extent the floor points are authored in; on the
            // first build (run 0) each point is scaled to grid cells. Example: an extent of 256 on
            // a 512-wide map doubles X, so a point at 100 moves to 200. On later builds the floor
            // already holds grid positions taken from the track and is used as it is.
            float scaleX = terrainWidth / (float)level.position.X;
            float scaleZ = terrainLength / (float)level.position.Z;

            if (level.run == 0)
            {
                for (int i = 0; i < level.floor.Length; i++)
                {
                    level.floor[i].theData.X *= scaleX;
                    level.floor[i].theData.Z *= scaleZ;
                }
            }

            for (int i = 0; i < level.floor.Length; i++) basePoints.Add(level.floor[i].theData);
            // With dis 1, the spline gives about one track point per unit of length.
            trackPoints = GenerateTrackPoints(basePoints, 1);

            int count = trackPoints.Count;
            // Cells within halfWidth of the centre line are reshaped, while the 8 units beyond it
            // on each side only receive texture weights and smoothing.
            float halfWidth = 20;
            Vector3 up = Vector3.Up;
            Vector3 side = Vector3.Normalize(Vector3.One);
            Vector3 smoothSide = Vector3.Zero;

            // t runs up to count inclusive, so the final pass spans the closing gap. Each pass
            // walks the centre from point t - 1 to point t + 1, so consecutive passes overlap by
            // one point.
            for (int t = 0; t < count + 1; t++)
            {
                int previous = t - 1;
                if (t == 0) previous = count - 1;

                Vector3 forward = trackPoints[(t + 1) % count] - trackPoints[t % count];
                forward.Normalize();
                Vector3 back = trackPoints[t % count] - trackPoints[previous % count];
                back.Normalize();
                // bend is the turn axis between the incoming and outgoing directions, and inward
                // points toward the inside of the curve. up starts from the previous point's frame
                // and gains an upward pull of 0.2 plus inward * 2, so the surface tilts toward the
                // inside of bends.
                Vector3 bend = Vector3.Cross(forward, back);
                Vector3 inward = Vector3.Cross(forward, bend);

                up = up + 0.2f * Vector3.Up + inward * 2;
                Vector3 sideways = Vector3.Cross(up, forward);
                // sideways.Y, the cross slope, is scaled by waterHeight * c, where c =
                // clamp((count - t) * 0.01, 0, 1). That equals level.waterHeight for most of the
                // loop and fades to 0 over the last 100 points, so the track is level across where
                // it closes onto its start. Example: 50 points before the end, with waterHeight 1,
                // the slope is halved.
                sideways.Y *= (MathHelper.Clamp((count - t) * 0.01f, 0, 1) + (level.waterHeight - 1) * MathHelper.Clamp((count - t) * 0.01f, 0, 1));
                sideways.Normalize();

                // At each point smoothSide moves a quarter of the way toward the new sideways
                // vector, damping sudden changes of slope; up is then rebuilt perpendicular to it.
                if (t == 0) smoothSide = sideways;
                else smoothSide = Vector3.Lerp(smoothSide, sideways, 0.25f);

                up = Vector3.Cross(forward, smoothSide);
                side = smoothSide;

                // segmentLength spans two track points, about 2 units, and step is 1 /
                // (segmentLength * waterHeight). The loop advances along by half a step, so it
                // runs about 2 / step times, and each time the centre moves a fraction step of the
                // remaining way. Example: a length of 2 and waterHeight 1 give step 0.5 and four
                // iterations, and the centre covers 1/2, 3/4, 7/8 and 15/16 of the way.
                float segmentLength = Vector3.Distance(trackPoints[previous % count], trackPoints[(t + 1) % count]);
                Vector3 centre = trackPoints[previous % count];
                float step = 1.0f / segmentLength / level.waterHeight;

                for (float along = 0; along < 1; along += step * 0.5f)
                {
                    side = Vector3.Lerp(side, smoothSide, 1 * step);
                    centre = Vector3.Lerp(centre, trackPoints[(t + 1) % count], step);

                    // 113 samples across the strip, one every half unit from -28 to 28.
                    for (float across = -halfWidth - 8; across <= halfWidth + 8; across += 0.5f)
                    {
                        // Track points are in grid cells, with Z as the row, so each sample is
                        // clamped into the grid: X to 0..terrainWidth - 1, Z to 0..terrainLength -
                        // 1 and Y to -10..100.
                        Vector3 point = Vector3.Clamp(centre + Vector3.Normalize(side) * across, Vector3.Down * 10, new Vector3(terrainWidth - 1, 100, terrainLength - 1));
                        int px = (int)point.X;
                        int pz = (int)point.Z;
                        int index = px + pz * terrainWidth;

                        Vector4 oldWeights = Vector4.Normalize(terrainVertices[index].TexWeights);
                        // blend is 1 within 16 units of the centre line, eases to 0 at 20 units
                        // along a quarter sine, and is 0 beyond that. Example: 18 units out gives
                        // sin(pi/4), about 0.71.
                        float blend = (float)Math.Sin(MathHelper.PiOver2 * MathHelper.Clamp(halfWidth - Math.Abs(across), 0, 4) / 4);

                        if (Math.Abs(across) <= halfWidth)
                        {
                            if (index < terrainVertices.Length)
                            {
                                // With groundWeight 1 the surface follows the track height. Cells
                                // already marked as core track (shade 1) blend with their current
                                // height in the easing zone, keeping an earlier pass's shape,
                                // while other cells blend with the original heightData.
                                if (level.groundWeight == 1)
                                {
                                    if (blend != 1 && terrainVertices[index].shade == 1)
                                        terrainVertices[index].Position.Y = point.Y * blend + terrainVertices[index].Position.Y * (1 - blend);
                                    else
                                        terrainVertices[index].Position.Y = point.Y * blend + heightData[px, pz] * (1 - blend);
                                }
                                else if (px > 1 && px < terrainWidth - 2 && pz > 1 && pz < terrainLength - 2)
                                {
                                    // Other groundWeight values first mix the track height with
                                    // the ground height under the centre line by groundWeight,
                                    // then ease toward that ground height by blend. Cells within 2
                                    // of the border are left unchanged.
                                    terrainVertices[index].Position.Y = (point.Y * level.groundWeight + heightData[(int)centre.X, (int)centre.Z] * (1 - level.groundWeight)) * blend
                                                                        + heightData[(int)centre.X, (int)centre.Z] * (1 - blend);
                                }

                                // Cells at least 5 units inside the edge, so within 15 of the
                                // centre, get the track specular and the core marker 1.
                                if (blend == 1)
                                {
                                    if (-Math.Abs(across) + halfWidth >= 5)
                                    {
                                        if (level.specular == Vector4.Zero) terrainVertices[index].spec = 1.75f;
                                        else terrainVertices[index].spec = level.specular.X;
                                        terrainVertices[index].shade = 1;
                                    }
                                }
                            }
                        }

                        // Every sample across the full 56-unit strip, unless its first-layer
                        // weight is already exactly 1, is marked 0.5 and rewritten toward the
                        // track layer. X gets blend² / 4 plus 0.0001, W gets up to 0.5 at the
                        // edge, and the old weights are added scaled by 1 - blend. At blend 1 only
                        // X is non-zero, so normalising leaves the cell fully on the first layer.
                        if (terrainVertices[index].TexWeights.X != 1)
                        {
                            terrainVertices[index].shade = 0.5f;
                            terrainVertices[index].TexWeights = new Vector4(blend * blend * 0.25f + 0.0001f, 0, 0, MathHelper.Clamp(1 - blend * blend, 0, 0.5f)) + (1 - blend) * oldWeights;
                            terrainVertices[index].TexWeights.Normalize();
                        }

                        // Border cells lack the neighbours SmoothedHeight reads.
                        if (blend != 1 && px > 0 && px < terrainWidth - 1 && pz > 0 && pz < terrainLength - 1) terrainVertices[index].Position.Y = SmoothedHeight(px, pz);
                    }
                }
            }

            // Type-0 build entries raise a ramp 30 units long along the entry's rotation vector,
            // rising 0.25 per unit on top of it, and 54 units wide across it. Heights only go up,
            // since each cell takes the larger of the ramp and its current height. rotation is
            // used as given for the along step, so its length scales the ramp's length and its Y
            // adds to the rise.
            for (int t = 0; t < OurContent.OldTerrain.build.Length; t++)
            {
                if (OurContent.OldTerrain.build[t].type == 0)
                {
                    Vector3 across = Vector3.Normalize(Vector3.Cross(Vector3.Up, OurContent.OldTerrain.build[t].rotation));
                    for (float along = 0; along < 30; along += 0.25f)
                    {
                        for (float offset = -27; offset <= 27; offset += 0.25f)
                        {
                            Vector3 point = OurContent.OldTerrain.build[t].theData + offset * across + (OurContent.OldTerrain.build[t].rotation + 0.25f * Vector3.Up) * along;
                            terrainVertices[(int)point.X + (int)point.Z * terrainWidth].Position.Y = Math.Max(point.Y, terrainVertices[(int)point.X + (int)point.Z * terrainWidth].Position.Y);
                        }
                    }
                }
            }

            // Final pass, column by column: copies each height back into heightData, then smooths
            // marked interior cells and retiles the texture coordinates of cells not fully on the
            // track layer. previousHeight holds the previous cell in the same column, taken after
            // smoothing.
            for (int x = 0; x < terrainWidth; x++)
            {
                float previousHeight = terrainVertices[x].Position.Y / 10.0f;
                for (int y = 0; y < terrainLength; y++)
                {
                    int index = x + y * terrainWidth;
                    // heightData keeps the height from before smoothing, clamped to 0.001..255;
                    // the smoothed height goes only into the vertex.
                    heightData[x, y] = MathHelper.Clamp(terrainVertices[index].Position.Y, 0.001f, 255);

                    if (x > 0 && x < terrainWidth - 1 && y > 0 && y < terrainLength - 1)
                    {
                        if (terrainVertices[index].shade == 1) terrainVertices[index].spec = level.specular.X;
                        // Any cell the track touched (shade 0.5 or 1) is smoothed, and core cells
                        // also get level.specular.X.
                        if (terrainVertices[index].shade != 0) terrainVertices[index].Position.Y = SmoothedHeight(x, y);

                        if (terrainVertices[index].TexWeights.X != 1)
                        {
                            float slope = heightData[x, y] / 10.0f - previousHeight;
                            // Only a slope of exactly zero reaches the 0.01 branch below, because
                            // smaller non-zero slopes are pushed to ±0.1 and zero becomes 0.001. A
                            // flat cell then nudges V by 0.1414, while a sloped cell takes V from
                            // its height / 10.
                            if (Math.Abs(slope) < 0.1f) slope = 0.1f * Math.Sign(slope);
                            if (slope == 0) slope = 0.001f;

                            if (Math.Abs(slope) < 0.01f) terrainVertices[index].TextureCoordinate.Y += 0.1414f * Math.Sign(slope);
                            else terrainVertices[index].TextureCoordinate.Y = heightData[x, y] / 10.0f;

                            // U is nudged by 0.1414 and the whole coordinate is scaled by a
                            // quarter, so the texture repeats four times less often. Example: a
                            // flat cell at x 40, y 20 ends with U = (4 + 0.1414) * 0.25, about
                            // 1.04, and V = (-2 + 0.1414) * 0.25, about -0.46.
                            terrainVertices[index].TextureCoordinate.X += 0.1414f;
                            terrainVertices[index].TextureCoordinate *= 0.25f;
                        }
                    }
                    previousHeight = terrainVertices[index].Position.Y / 10.0f;
                }
            }

            if (level.tileSizeMod >= 2) level.tileSizeMod -= 2;

            // On the first build only, the floor list is rebuilt from the carved track. Points are
            // snapped to whole cells at their final height, the track length is summed, and floor
            // is resized to 70 entries per 750 units; a 1500-unit track gives 140 entries.
            if (level.run == 0)
            {
                Vector3 snapped = new Vector3((int)trackPoints[0].X, heightData[(int)trackPoints[0].X, (int)trackPoints[0].Z], (int)trackPoints[0].Z);
                trackPoints[0] = snapped;
                float trackLength = 0;
                for (int t = 1; t < trackPoints.Count; t++)
                {
                    snapped = new Vector3((int)trackPoints[t].X, heightData[(int)trackPoints[t].X, (int)trackPoints[t].Z], (int)trackPoints[t].Z);
                    trackPoints[t] = snapped;
                    trackLength += Vector3.Distance(trackPoints[t - 1], trackPoints[t]);
                }

                float oldCount = OurContent.OldTerrain.floor.Length;
                Array.Resize(ref level.floor, (int)(70 * trackLength / 750));

                float lastSlot = -1;
                float lastOldSlot = -1;
                // Track points are split into floor.Length equal runs, and the first point of each
                // run becomes an entry with scale 1. A non-zero type found at the proportional
                // position in the old floor is carried over once per old entry.
                for (float k = 0; k < trackPoints.Count; k++)
                {
                    int slot = (int)(k * level.floor.Length / trackPoints.Count);
                    if (lastSlot != slot)
                    {
                        level.floor[slot] = new menuControl.LevelData();
                        level.floor[slot].theData = trackPoints[(int)k];
                        level.floor[slot].scale = 1;

                        int oldSlot = (int)(k * oldCount / trackPoints.Count);
                        if (lastOldSlot != oldSlot && OurContent.OldTerrain.floor[oldSlot].type != 0)
                        {
                            level.floor[slot].type = OurContent.OldTerrain.floor[oldSlot].type;
                            lastOldSlot = oldSlot;
                        }
                    }
                    lastSlot = slot;
                }
            }

            // Each type-10 build entry marks as type 1 the floor entry four places after the one
            // nearest to it, wrapping at the end. Example: with 140 entries, a nearest entry of
            // 138 marks entry 2.
            for (int t = 0; t < OurContent.OldTerrain.build.Length; t++)
            {
                if (OurContent.OldTerrain.build[t].type == 10)
                {
                    int nearest = 0;
                    for (int w = 0; w < level.floor.Length; w++)
                    {
                        if (Vector3.DistanceSquared(level.floor[w].theData, OurContent.OldTerrain.build[t].theData) < Vector3.DistanceSquared(level.floor[nearest].theData, OurContent.OldTerrain.build[t].theData))
                        {
                            nearest = w;
                        }
                    }
                    nearest = (nearest + 4) % level.floor.Length;
                    level.floor[nearest].type = 1;
                }
            }

            // run is incremented and the level written back to OurContent.OldTerrain, so the
            // scaling and resampling above run only on the first build.
            level.run++;
            OurContent.OldTerrain = level;
        }

        /// <summary>
        /// Copies the rectangle [Ix, end) by [Iy, end) out of terrainVertices and tracks the
        /// highest vertex in the hiPos field. Positions past the last column or row repeat the
        /// edge vertex, which happens on the last row and column of the far patches when the
        /// map size divides evenly into patches.
        /// </summary>
        private VertexMultitextured[] GetTerrainVertices(int Ix, int Iy, int subterrainWidth, int subterrainLength)
        {
            VertexMultitextured[] vertices = new VertexMultitextured[(subterrainWidth - Ix) * (subterrainLength - Iy)];

            for (int x = Ix; x < subterrainWidth; x++)
            {
                for (int y = Iy; y < subterrainLength; y++)
                {
                    int index = Math.Min(x, terrainWidth - 1) + Math.Min(y, terrainLength - 1) * terrainWidth;
                    // Output is row-major in patch coordinates, with rows subterrainWidth - Ix
                    // wide, which is the layout SetUpTerrainIndices expects.
                    vertices[x - Ix + (y - Iy) * (subterrainWidth - Ix)] = terrainVertices[index];
                    if (terrainVertices[index].Position.Y > hiPos.Y) hiPos = terrainVertices[index].Position;
                }
            }

            return vertices;
        }

        /// <summary>
        /// Builds a serpentine triangle strip over a grid: even row pairs run left to right and odd
        /// ones right to left, so the strip continues without a restart. Example for a 3 by 3 grid:
        /// 0, 3, 1, 4, 2, 5, then 8, 5, 7, 4, 6, 3. The array holds 2 * width * (length - 1)
        /// indices, and drawn as a strip they give two fewer triangles than that.
        /// </summary>
        private int[] SetUpTerrainIndices(int subterrainWidth, int subterrainLength)
        {
            int[] indices = new int[subterrainWidth * 2 * (subterrainLength - 1)];

            int counter = 0;
            int y = 0;
            while (y < subterrainLength - 1)
            {
                for (int x = 0; x < subterrainWidth; x++)
                {
                    indices[counter++] = x + y * subterrainWidth;
                    indices[counter++] = x + (y + 1) * subterrainWidth;
                }
                y++;

                if (y < subterrainLength - 1)
                {
                    for (int x = subterrainWidth - 1; x >= 0; x--)
                    {
                        indices[counter++] = x + (y + 1) * subterrainWidth;
                        indices[counter++] = x + y * subterrainWidth;
                    }
                }
                y++;
            }

            return indices;
        }

        /// <summary>
        /// Sets the terrain shader's constant parameters once. tileSizeMod is read before
        /// SetUpTerrainVertices lowers it, and the fog colour before the constructor changes
        /// GlobalShaderFog, so the shader keeps the earlier values of both. Layer 0 holds the t2
        /// texture and layer 1 the t1 texture, and the t1 texture fills layer 4 as well.
        /// </summary>
        private void LoadTextures()
        {
            terrainEffect.Parameters["tileSizeMod"].SetValue(OurContent.OldTerrain.tileSizeMod);

            sandTexture = Content.Load<Texture2D>(OurContent.OldTerrain.t1);
            grassTexture = Content.Load<Texture2D>(OurContent.OldTerrain.t2);
            rockTexture = Content.Load<Texture2D>(OurContent.OldTerrain.t3);
            snowTexture = Content.Load<Texture2D>(OurContent.OldTerrain.t4);

            terrainEffect.Parameters["world"].SetValue(terrainWorld);
            terrainEffect.Parameters["xWorld"].SetValue(terrainWorld);
            terrainEffect.Parameters["LightPosition"].SetValue(-lensFlare.LightDirection * absoluteWorldScale);
            terrainEffect.Parameters["LightColor"].SetValue(new Vector4(lensFlare.sunColor * 1, 1));

            terrainEffect.Parameters["LayerMap0"].SetValue(grassTexture);
            terrainEffect.Parameters["LayerMap1"].SetValue(sandTexture);
            terrainEffect.Parameters["LayerMap2"].SetValue(rockTexture);
            terrainEffect.Parameters["LayerMap3"].SetValue(snowTexture);
            terrainEffect.Parameters["LayerMap4"].SetValue(sandTexture);
            terrainEffect.Parameters["LayerMap5"].SetValue(Content.Load<Texture2D>(@"Textures\sand3"));

            terrainEffect.Parameters["fog"].SetValue(GlobalShaderFog.FogOn);
            terrainEffect.Parameters["fogNear"].SetValue(GlobalShaderFog.FogNear);
            terrainEffect.Parameters["fogFar"].SetValue(GlobalShaderFog.FogFar);
            terrainEffect.Parameters["fogAltitudeScale"].SetValue(GlobalShaderFog.FogAltitudeScale);
            terrainEffect.Parameters["fogThinning"].SetValue(GlobalShaderFog.FogThining);
            terrainEffect.Parameters["fogColor"].SetValue(GlobalShaderFog.FogColor.ToVector4());
        }

        /// <summary>
        /// Draws the sky with depth reads but no depth writes, so it never hides terrain drawn
        /// after it; the default depth state is restored at the end.
        /// </summary>
        private void DrawSkyDome()
        {
            game.GraphicsDevice.DepthStencilState = DepthStencilState.DepthRead;

            foreach (ModelMesh mesh in skyboxModel.Meshes)
            {
                foreach (Effect currentEffect in mesh.Effects)
                {
                    currentEffect.Parameters["matView"].SetValue(camera.View);
                    currentEffect.Parameters["matProj"].SetValue(camera.Projection);
                }
                mesh.Draw();
            }

            game.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
        }

        /// <summary>
        /// Draws the snapshot in vertices2 in chunks of 4800 vertices (1600 triangles), with the
        /// last chunk drawing the rest. Example: 10000 vertices draw 1600, 1600 and 133 triangles.
        /// An empty snapshot returns early, since a draw needs at least one primitive.
        /// </summary>
        public void DrawModel4(Matrix currentViewMatrix)
        {
            if (vertices2.Length == 0) return;

            terrainEffect.CurrentTechnique = terrainEffect.Techniques["Terrain_MultiTex"];
            terrainEffect.Parameters["wvp"].SetValue(wvp);
            terrainEffect.Parameters["world"].SetValue(terrainWorld);
            terrainEffect.Parameters["depth"].SetValue(-0.01f);
            terrainEffect.Parameters["EyePosition"].SetValue(camera.Position);
            terrainEffect.Parameters["LightPosition"].SetValue(-lensFlare.LightDirection);
            terrainEffect.Parameters["xLightsViewProjection"].SetValue(terrainWorld * lightsViewProjectionMatrix);

            foreach (EffectPass pass in terrainEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                for (int i = 0; i < vertices2.Length; i += 4800)
                {
                    game.GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, vertices2, i,
                        (int)MathHelper.Min(1600, (float)((vertices2.Length - i) / 3)));
                }
            }
        }

        /// <summary>
        /// Draws one wheel's dirt: a slice of the fan that grows with sk, plus a rotated copy of
        /// the first quarter. sk is clamped to 0..8 and truncated, giving a skidAngle in eighths
        /// from 0 to 1. The first draw starts at 3/4 - skidAngle/2 of the mesh and always ends at
        /// its last vertex: with 1536 vertices and a skidAngle of 0.5 it draws vertices 768..1535
        /// as 256 triangles. Culling is off, so the fan shows from both sides.
        /// </summary>
        public void SingleDirt(float incr, Matrix theWorld, float sk)
        {
            ourEffect.CurrentTechnique = ourEffect.Techniques["Textured_2_0"];
            game.GraphicsDevice.RasterizerState = RasterizerState.CullNone;
            ourEffect.Parameters["wvp"].SetValue(theWorld * camera.View * camera.Projection);
            ourEffect.Parameters["index"].SetValue(incr);

            float skidAngle = (int)MathHelper.Clamp(sk, 0, 8) * 0.125f;

            foreach (EffectPass pass in ourEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                game.GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, vertices3,
                (int)((float)(3.0f * vertices3.Length / 4.0f - (vertices3.Length / 2.0f) * skidAngle)),
                (int)((float)(vertices3.Length / 12.0f + ((vertices3.Length / 6.0f)) * skidAngle)));
            }
            // The second draw rotates the first 128 triangles, the first angular quarter, about Y
            // by 45 degrees at skidAngle 0, turning less as skidAngle grows, down to no rotation
            // at 1.
            ourEffect.Parameters["wvp"].SetValue(Matrix.CreateRotationY(MathHelper.PiOver4 - (MathHelper.PiOver4 * skidAngle)) * theWorld * camera.View * camera.Projection);
            foreach (EffectPass pass in ourEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                game.GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, vertices3,
                   0, vertices3.Length / 12);
            }

            game.GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
        }
        /// <summary>
        /// For each object with all wheels on the ground and burnout set, this draws dirt at each
        /// of the four wheel matrices. The skid velocities of wheels 3 and 2 are negated, and
        /// SingleDirt clamps negative values to 0, so a wheel whose passed value is negative shows
        /// only the base slice.
        /// </summary>
        public void DrawDirt()
        {
            for (int i = 0; i < ourGameObjects.Count; i++)
            {
                if (ourGameObjects[i].theCar.Car.allOnGround && ourGameObjects[i].hopTracker.burnout)
                {
                    SingleDirt(ourGameObjects[i].incr, ourGameObjects[i].theWorld, -ourGameObjects[i].theCar.Car.Wheels[3].skidVel);
                    SingleDirt(ourGameObjects[i].incr2, ourGameObjects[i].theWorld2, ( ourGameObjects[i].theCar.Car.Wheels[1].skidVel));
                    SingleDirt(ourGameObjects[i].incr3, ourGameObjects[i].theWorld3, -ourGameObjects[i].theCar.Car.Wheels[2].skidVel);
                    SingleDirt(ourGameObjects[i].incr4, ourGameObjects[i].theWorld4, (ourGameObjects[i].theCar.Car.Wheels[0].skidVel));
                 }
             }
        }

        /// <summary>
        /// Renders the visible patches, ring included, with the ShadowMap technique. The (1, 1, -1)
        /// world scale mirrors the mesh and reverses its winding, so clockwise culling is set for
        /// the terrain and counter-clockwise culling restored afterwards. Each strip has
        /// ((quadTreeSizeX + 1) * 2) * quadTreeSizeY indices and two fewer triangles.
        /// </summary>
        public void DrawTerrain3(Matrix currentViewMatrix)
        {
            game.GraphicsDevice.RasterizerState = RasterizerState.CullClockwise;
            terrainEffect.CurrentTechnique = terrainEffect.Techniques["ShadowMap"];
            terrainEffect.Parameters["depth"].SetValue(0f);

            for (int i = 0; i < quadDivX + 2 * sideDepth; i++)
            {
                for (int j = 0; j < quadDivY + 2 * sideDepth; j++)
                {
                    if (quad[i, j].visible)
                    {
                        terrainEffect.Parameters["offset"].SetValue(quad[i, j].place);
                        foreach (EffectPass pass in terrainEffect.CurrentTechnique.Passes)
                        {
                            pass.Apply();
                            game.GraphicsDevice.SetVertexBuffer(quad[i, j].terrainVertexBuffer);
                            game.GraphicsDevice.Indices = (quad[i, j].terrainIndexBuffer);

                            game.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleStrip, 0, 0,
                                quad[i, j].tVertices.Length, 0, ((quadTreeSizeX + 1) * 2) * quadTreeSizeY - 2);
                        }
                    }
                }
            }

            game.GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
        }

        /// <summary>
        /// Draws the sky first, then the visible patches with their billboards, then the vehicles.
        /// Only the first pass of Terrain_MultiTex is applied to the patches.
        /// </summary>
        public void DrawTerrain2(Matrix currentViewMatrix, GameTime gameTime)
        {
            DrawSkyDome();

            game.GraphicsDevice.RasterizerState = RasterizerState.CullClockwise;
            terrainEffect.CurrentTechnique = terrainEffect.Techniques["Terrain_MultiTex"];
            terrainEffect.Parameters["wvp"].SetValue(wvp);
            for (int i = 0; i < quadDivY + 2 * sideDepth; i++)
            {
                for (int j = 0; j < quadDivY + 2 * sideDepth; j++)
                {
                    if (quad[i, j].visible)
                    {
                        terrainEffect.Parameters["offset"].SetValue(quad[i, j].place);

                        terrainEffect.CurrentTechnique.Passes[0].Apply();
                        {
                            game.GraphicsDevice.SetVertexBuffer(quad[i, j].terrainVertexBuffer);
                            game.GraphicsDevice.Indices = (quad[i, j].terrainIndexBuffer);

                            game.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleStrip, 0, 0,
                                quad[i, j].tVertices.Length, 0, ((quadTreeSizeX + 1) * 2) * quadTreeSizeY - 2);
                            // Billboards are drawn right after their patch; the next patch
                            // re-applies the terrain pass and rebinds its own buffers.
                            if (quad[i, j].billboard != null) quad[i, j].billboard.DrawBillboards(gameTime);
                        }
                    }                    
                }
            }

            game.GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;

            // OurContent.sss is set to 0, so DrawInstances uses the first object's model and draws
            // an instance for every object.
            OurContent.sss = 0;
            if (ourGameObjects.Count > 1)
                DrawInstances(false);
            for (int i = 0; i < OurContent.numBuggy; i++)
            {
                // Avatars are drawn for the first OurContent.numBuggy objects, except object 0
                // when the profile's camView is 2.
                if (i > 0 || (profile.currentProfile.camView != 2))
                    ourGameObjects[i].DrawAvatar(gameTime);
            }
        }

        /// <summary>
        /// Draws all objects with one instanced call per mesh part of the model at OurContent.sss.
        /// Stream 0 is the part's own vertices, stream 1 the per-instance transforms for the mesh's
        /// bone, and stream 2 the per-instance colours. setup and then setInstance must have run
        /// first, since the buffers and their contents come from them. The shadow path draws every
        /// object and uses the shared shadow buffer as its transform stream.
        /// </summary>
        public void DrawInstances(bool isShadow)
        {
            int s = OurContent.sss;
            if (instanceVertexBuffer != null)
            {
                OurContent.bumpmapEffect.Parameters["cameraPos"].SetValue(camera.Position);
                OurContent.bumpmapEffect.Parameters["View"].SetValue(camera.View * camera.Projection);

                for (int i = 0; i < ourGameObjects[OurContent.sss].carModel.Meshes.Count; i++)
                {
                    for (int j = 0; j < ourGameObjects[OurContent.sss].carModel.Meshes[i].MeshParts.Count; j++)
                    {
                        // Clears the current bindings before the new set is bound.
                        game.GraphicsDevice.SetVertexBuffers(null);
                        if (!isShadow)
                        {
                            game.GraphicsDevice.SetVertexBuffers(
                                new VertexBufferBinding(ourGameObjects[OurContent.sss].carModel.Meshes[i].MeshParts[j].VertexBuffer, ourGameObjects[OurContent.sss].carModel.Meshes[i].MeshParts[j].VertexOffset, 0),
                                new VertexBufferBinding(instanceVertexBuffer[ourGameObjects[OurContent.sss].carModel.Meshes[i].ParentBone.Index], 0, 1),
                                new VertexBufferBinding(colorVertexBuffer[ourGameObjects[OurContent.sss].carModel.Meshes[i].ParentBone.Index], 0, 1)
                            );
                            ourGameObjects[OurContent.sss].carModel.Meshes[i].MeshParts[j].Effect.CurrentTechnique = ourGameObjects[OurContent.sss].carModel.Meshes[i].MeshParts[j].Effect.Techniques["HardwareInstancing2"];
                            ourGameObjects[OurContent.sss].carModel.Meshes[i].MeshParts[j].Effect.Parameters["xColor"].SetValue(ourGameObjects[s].theColors[ourGameObjects[OurContent.sss].carModel.Meshes[i].ParentBone.Index].theColor);
                            ourGameObjects[OurContent.sss].carModel.Meshes[i].MeshParts[j].Effect.Parameters["xWorld"].SetValue(Matrix.Identity);
                        }
                        else
                        {
                            // s is set to 0 in the shadow path, so every object gets an instance;
                            // it stays 0 for the remaining mesh parts.
                            s = 0;
                            game.GraphicsDevice.SetVertexBuffers(
                                new VertexBufferBinding(ourGameObjects[OurContent.sss].carModel.Meshes[i].MeshParts[j].VertexBuffer, ourGameObjects[OurContent.sss].carModel.Meshes[i].MeshParts[j].VertexOffset, 0),
                                new VertexBufferBinding(shadowVertexBuffer, 0, 1),
                                new VertexBufferBinding(colorVertexBuffer[ourGameObjects[OurContent.sss].carModel.Meshes[i].ParentBone.Index], 0, 1)
                            );

                            // The shadow path uses its own 45-degree projection with a 0.1..250
                            // range instead of the camera's.
                            Matrix Projection = Matrix.CreatePerspectiveFieldOfView(
                                    MathHelper.ToRadians(45),
                                    OurContent.aspectRatio,
                                    0.1f, 250.0f);
                            ourGameObjects[OurContent.sss].carModel.Meshes[i].MeshParts[j].Effect.CurrentTechnique = ourGameObjects[OurContent.sss].carModel.Meshes[i].MeshParts[j].Effect.Techniques["HardwareInstancing3"];
                            ourGameObjects[OurContent.sss].carModel.Meshes[i].MeshParts[j].Effect.Parameters["Projection"].SetValue(Projection);
                            ourGameObjects[OurContent.sss].carModel.Meshes[i].MeshParts[j].Effect.Parameters["xWorld"].SetValue(ourGameObjects[0].boneTransforms[ourGameObjects[OurContent.sss].carModel.Meshes[i].ParentBone.Index]);
                        }
                        game.GraphicsDevice.Indices = ourGameObjects[OurContent.sss].carModel.Meshes[i].MeshParts[j].IndexBuffer;

                        foreach (EffectPass pass in ourGameObjects[OurContent.sss].carModel.Meshes[i].MeshParts[j].Effect.CurrentTechnique.Passes)
                        {
                            pass.Apply();

                            // The instance count is the number of objects from index s onward,
                            // matching what setInstance uploaded when it was given the same start
                            // index.
                            game.GraphicsDevice.DrawInstancedPrimitives(
                                PrimitiveType.TriangleList, 0, 0,
                                ourGameObjects[OurContent.sss].carModel.Meshes[i].MeshParts[j].NumVertices,
                                ourGameObjects[OurContent.sss].carModel.Meshes[i].MeshParts[j].StartIndex,
                                ourGameObjects[OurContent.sss].carModel.Meshes[i].MeshParts[j].PrimitiveCount,
                                (ourGameObjects.Count - s));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Sizes the CPU instance arrays for the first object's boneCount and the object count, and
        /// creates the GPU buffers once; later calls resize the arrays but reuse the buffers
        /// created by the first call.
        /// </summary>
        public void setup()
        {
            Array.Resize(ref instanceTransforms, ourGameObjects[0].boneCount);
            Array.Resize(ref theLighting, ourGameObjects[0].boneCount);
            Array.Resize(ref shadowTransforms, ourGameObjects.Count);
            if (instanceVertexBuffer == null)
            {
                //setup shadow buffer (not bone specific)
                shadowVertexBuffer = new DynamicVertexBuffer(
                        game.GraphicsDevice,
                        instanceVertexDeclaration,
                        ourGameObjects.Count,
                        BufferUsage.WriteOnly
                );

                colorVertexBuffer = new DynamicVertexBuffer[ourGameObjects[0].boneTransforms.Length];
                instanceVertexBuffer = new DynamicVertexBuffer[ourGameObjects[0].boneTransforms.Length];

                for (int i = 0; i < colorVertexBuffer.Length; i++)
                {
                    colorVertexBuffer[i] = new DynamicVertexBuffer(
                            game.GraphicsDevice,
                            colorVertexDeclaration,
                            ourGameObjects.Count,
                            BufferUsage.WriteOnly
                    );

                    instanceVertexBuffer[i] = new DynamicVertexBuffer(
                            game.GraphicsDevice,
                            instanceVertexDeclaration,
                            ourGameObjects.Count,
                            BufferUsage.WriteOnly
                    );
                }
            }

        }
        /// <summary>
        /// Rebuilds the per-instance data for every object and uploads objects ss onward. SetData
        /// with a start index copies from that array index to the start of each buffer, so GPU
        /// instance 0 is object ss. Each colour's W is the shade of the terrain vertex under the
        /// object, at cell (x, z) truncated to integers.
        /// </summary>
        public void setInstance(int ss)
        {
            for (int i = 0; i < ourGameObjects.Count; i++)
            {
                shadowTransforms[i] = (Matrix.Transpose(ourGameObjects[i].world * ourGameObjects[i].shadowMatrix));
                for (int j = 0; j < ourGameObjects[0].boneCount; j++)
                {
                    // Array.Resize creates each inner array on first use and keeps it sized to the
                    // current object count.
                    Array.Resize(ref instanceTransforms[j], ourGameObjects.Count);
                    Array.Resize(ref theLighting[j], ourGameObjects.Count);
                    theLighting[j][i] = new Vector4(ourGameObjects[i].theColors[j].theColor*2,
                    terrainVertices[(int)(ourGameObjects[i].Position.X) + (int)(ourGameObjects[i].Position.Z) * terrainWidth].shade);
                    instanceTransforms[j][i] = (Matrix.Transpose(OurContent.boneTransforms[j][i] * ourGameObjects[i].world));
                }
            }
            for (int i = 0; i < colorVertexBuffer.Length; i++)
            {
                colorVertexBuffer[i].SetData(theLighting[i], ss, (ourGameObjects.Count - ss));
                instanceVertexBuffer[i].SetData(instanceTransforms[i], ss, (ourGameObjects.Count - ss));
            }
            // The shadow buffer always receives every object, matching the shadow path of
            // DrawInstances.
            shadowVertexBuffer.SetData(shadowTransforms, 0, (shadowTransforms.Length));
        }


        /// <summary>
        /// Runs once per frame before drawing: plays and positions the ambient sounds, sets the eye
        /// and light shader parameters, uploads instance data, trims the vertex list, sets patch
        /// visibility and rebuilds wvp.
        /// </summary>
        public void Update()
        {
            if (profile.currentProfile.verbalReports == 0)
            {
                for (int i = 0; i < 4; i++)
                {
                    if (!cues[i].theCue.IsPlaying)
                    {
                        // An idle slot starts with a probability of 0.0025 per call, about once
                        // every 400 calls on average. An XNA Cue plays only once, so a new cue is
                        // fetched from the sound bank before each start.
                        if (random.NextDouble() < 0.0025)
                        {
                            cues[i].theCue = OurContent.soundBank.GetCue(OurContent.missionType + (i + 1).ToString());
                            // The sound is placed at the camera, offset one unit along the first
                            // object's right vector and up to 12.5 units either way along its
                            // forward vector.
                            cues[i].pos = ourGameObjects[0].Orientation.Right * 1 + 25 * ourGameObjects[0].Orientation.Forward * ((float)random.NextDouble() - 0.5f) + camera.Position;
                            cues[i].Orientation = Matrix.Identity;

                            listener.Position = camera.Position;
                            listener.Velocity = ourGameObjects[0].Velocity;
                            listener.Forward = ourGameObjects[0].Orientation.Right;
                            listener.Up = Vector3.Up;

                            emitter.Position = cues[i].pos;
                            emitter.Velocity = -ourGameObjects[0].Velocity;
                            emitter.Forward = -ourGameObjects[0].Orientation.Right;
                            emitter.Up = Vector3.Up;

                            cues[i].theCue.Apply3D(listener, emitter);
                            cues[i].theCue.Play();
                        }
                    }
                    // Every slot's 3D settings are refreshed on each call, so playing sounds
                    // follow the camera and the first object's velocity.
                    listener.Position = camera.Position;
                    listener.Velocity = ourGameObjects[0].Velocity;
                    listener.Forward = ourGameObjects[0].Orientation.Right;
                    listener.Up = Vector3.Up;

                    emitter.Position = cues[i].pos;
                    emitter.Velocity = -ourGameObjects[0].Velocity;
                    emitter.Forward = -ourGameObjects[0].Orientation.Right;
                    emitter.Up = Vector3.Up;

                    cues[i].theCue.Apply3D(listener, emitter);
                }
            }
            terrainEffect.Parameters["depth"].SetValue(0f);
            terrainEffect.Parameters["EyePosition"].SetValue((camera.Position) * absoluteWorldScale);
            terrainEffect.Parameters["LightPosition"].SetValue(-lensFlare.LightDirection * absoluteWorldScale);
            lensFlare.View = camera.View;
            lensFlare.Projection = camera.Projection;
            setInstance(OurContent.sss);

            if (ourGameObjects[0].cls < 1)
            {
                terrainEffect.Parameters["ShadowTexture2"].SetValue(OurContent.shadowTarget);
            }

            // Once the list reaches 40000 entries, the oldest 60 entries per object are dropped;
            // with four objects that is 240.
            if (verticesList2.Count >= 40000 * 1)
            {
                verticesList2.RemoveRange(0, (60) * ourGameObjects.Count);
            }

            vertices2 = verticesList2.ToArray();

            Vector3 normalRef = Vector3.Normalize(camera.Target - camera.Position);
            // Visibility covers the core patches 1..quadDivY on both axes. A patch is visible if
            // its centre lies within 60 degrees of the view direction (a dot product above 0.5)
            // and closer than 400 units, or at any angle when closer than two patch widths, which
            // is 128 units for 64-cell patches.
            for (int i = 1; i < quadDivY + sideDepth; i++)
            {
                for (int j = 1; j < quadDivY + sideDepth; j++)
                {
                    quad[i, j].dis = Vector3.Distance(quad[i, j].pos, camera.Position);
                    calc = Vector3.Dot(Vector3.Normalize(camera.Target - camera.Position), Vector3.Normalize(quad[i, j].pos - camera.Position));
                    if (((calc > 0.5f) && quad[i, j].dis < 400) || quad[i, j].dis < 2 * quadTreeSizeX)
                    {
                        if (!quad[i, j].visible) quad[i, j].changed = true;
                        quad[i, j].visible = true;
                    }
                    else
                    {
                        quad[i, j].visible = false;
                        quad[i, j].changed = false;
                    }

                    // Edge patches pass their visibility to the ring copy beside them; the corner
                    // copies are not updated here.
                    if (i == 1) quad[i - 1, j].visible = quad[i, j].visible;
                    if (i == quadDivX) quad[i + 1, j].visible = quad[i, j].visible;

                    if (j == 1) quad[i, j - 1].visible = quad[i, j].visible;
                    if (j == quadDivY) quad[i, j + 1].visible = quad[i, j].visible;
                }
            }

            // Rebuilt last, so the draw methods use this frame's camera.
            wvp = terrainWorld * camera.View * camera.Projection;
        }

        /// <summary>
        /// For each visible core patch, casts three sight rays from 4 units above the first object
        /// toward the patch's highest point and two of its corners, and sets takeDown only when
        /// terrain blocks all three. Hidden patches get takeDown false, and edge patches copy their
        /// result to the ring copy beside them.
        /// </summary>
        public void passKill()
        {
            float dx, dy;
            int signdX, signdY;

            Vector3 rs, rs2, z, t1, t2;
            float dis, dis2, dis3;

            for (int i = 1; i < quadDivY + sideDepth; i++)
            {
                for (int j = 1; j < quadDivY + sideDepth; j++)
                {
                    bool hit = false;
                    bool hit2 = false;
                    bool hit3 = false;
                    if (quad[i, j].visible)
                    {
                        dx = ourGameObjects[0].Position.X - quad[i, j].pos.X;
                        dy = ourGameObjects[0].Position.Z - quad[i, j].pos.Z;
                        signdX = Math.Sign(dx);
                        signdY = Math.Sign(dy);
                        // rs is the patch corner on the object's side in both X and Z, at terrain
                        // height.
                        rs = new Vector3(quad[i, j].pos.X + (quadTreeSizeX * 0.5f) * signdX, 0, (quad[i, j].pos.Z + (quadTreeSizeY * 0.5f) * signdY));
                        // rs2 takes the object's side along the axis with the larger offset and
                        // the far side along the other; when |dx| equals |dy| both signs are 0,
                        // and rs2 is the patch centre.
                        rs2 = new Vector3(quad[i, j].pos.X + (quadTreeSizeX * 0.5f) * signdX * Math.Sign(Math.Abs(dx) - Math.Abs(dy)), 0, (quad[i, j].pos.Z + (quadTreeSizeY * 0.5f) * signdY * Math.Sign(Math.Abs(dy) - Math.Abs(dx))));
                        rs.Y = heightMapInfo.GetHeight(rs);
                        rs2.Y = heightMapInfo.GetHeight(rs2);

                        // z2 and z3 start from the same point as z, so the three rays differ only
                        // in their targets.
                        z = ourGameObjects[0].Position+4 * Vector3.Up;
                        Vector3 z2 = z;
                        Vector3 z3 = z;
                        dis = Vector3.Distance(z, quad[i, j].HiPos) / 25f;
                        dis2 = Vector3.Distance(z2, rs) / 25f;
                        dis3 = Vector3.Distance(z3, rs2) / 25f;

                        t1 = Vector3.Normalize(-z + quad[i, j].HiPos);
                        t2 = Vector3.Normalize(-z2 + rs);
                        Vector3 t3 = Vector3.Normalize(-z3 + rs2);

                        // The test runs only when the near corner is more than 50 units away (dis2
                        // is that distance divided by 25), so nearby patches are never taken down.
                        if (dis2 > 2)
                        {
                            Vector3 q = z;
                            Vector3 q2 = z2;
                            Vector3 q3 = z3;
                            float theV1;
                            float theV2;
                            float theV3;
                            for (int k = 0; k < 25; k++)
                            {
                                // Samples k = 0..24 cover the first 24/25 of each ray, and each
                                // sample is lifted 5 units. A ray counts as hit when the terrain
                                // height minus 5 exceeds a sample, so the terrain must rise more
                                // than 10 units above the straight line.
                                q = z + t1 * (float)dis * (float)k+5*Vector3.Up;
                                q2 = z2 + t2 * (float)dis2 * (float)k+5*Vector3.Up;
                                q3 = z3 + t3 * (float)dis3 * (float)k+5*Vector3.Up;
                                theV1 = heightMapInfo.GetHeight(q);
                                theV2 = heightMapInfo.GetHeight(q2);
                                theV3 = heightMapInfo.GetHeight(q3);

                                hit |= (theV1 - 5) > q.Y;
                                hit2 |= (theV2 - 5) > q2.Y;
                                hit3 |= (theV3 - 5) > q3.Y;
                            }
                        }
                    }
                    quad[i, j].takeDown = hit && hit2 && hit3;

                    if (i == 1) quad[i - 1, j].takeDown = quad[i, j].takeDown;
                    if (i == quadDivX) quad[i + 1, j].takeDown = quad[i, j].takeDown;

                    if (j == 1) quad[i, j - 1].takeDown = quad[i, j].takeDown;
                    if (j == quadDivY) quad[i, j + 1].takeDown = quad[i, j].takeDown;
                }
            }
        }

        /// <summary>
        /// Returns a copy of element with new layer weights in X and Y only, new texture
        /// coordinates, the position with Z negated into vertex space, and the reversed, normalised
        /// norm as its normal. Shade is twice the light facing times the stored shade of the cell
        /// under the position, clamped to 0..0.75 before doubling, so it lies in 0..1.5.
        /// </summary>
        private VertexMultitextured modify(VertexMultitextured element, float dam, Vector3 norm, Vector3 pos, Vector2 tc, Vector2 wt)
        {
            dam = 1;
            element.TexWeights.X = wt.X;
            element.TexWeights.Y = wt.Y;
            element.TexWeights.Z = 0;
            element.TexWeights.W = 0;

            element.TextureCoordinate.X = tc.X;
            element.TextureCoordinate.Y = tc.Y;

            pos.Z *= -1;
            element.Position = pos;
            element.Normal = Vector3.Normalize(element.Normal * 0 - norm);

            // pos.Z has just been negated, so subtracting its truncated value in the index reads
            // the row at the original Z.
            element.shade = 0 + 2 * MathHelper.Clamp(Vector3.Dot(element.Normal, Vector3.Normalize(-lensFlare.LightDirection)) * terrainVertices[(int)pos.X - (int)pos.Z * terrainWidth].shade, 0, 0.75f);
            return element;
        }

        /// <summary>
        /// Detaches the physics terrain: drops its height and normal references, removes its body
        /// and collision skin from the physics system, disables them and releases the object. Both
        /// blocks check for null, so a second call does nothing.
        /// </summary>
        public void killTerrain()
        {
            if (terrainObect != null)
            {
                terrainObect.heightMapObject.info.heights = null;
                terrainObect.heightMapObject.info.normals = null;
                terrainObect.heightMapInfo.heights = null;
                terrainObect.heightMapInfo.normals = null;
                terrainObect.heightData = null;
            }
            if (terrainObect != null)
            {
                Engine.Services.GetService<Innovation.Physics>().PhysicsSystem.RemoveBody(terrainObect.TerrainObject.Body);
                Engine.Services.GetService<Innovation.Physics>().PhysicsSystem.CollisionSystem.RemoveCollisionSkin(terrainObect.heightMapObject.CollisionSkin);

                terrainObect.TerrainObject.Body.DisableBody();
                terrainObect.TerrainObject.DisableComponent();
                terrainObect.heightMapObject.CollisionSkin.RemoveAllPrimitives();
                terrainObect.heightData = null;

                terrainObect.heightMapObject.Body = null;
                terrainObect.heightMapObject.CollisionSkin = null;
                terrainObect.heightMapObject = null;

                terrainObect = null;
            }
        }
        /// <summary>
        /// Releases everything the constructor created and detaches the timer, lens flare and
        /// physics terrain. The timer is disabled before heightMapInfo and quad, which passKill
        /// reads, are dropped.
        /// </summary>
        public void Unload()
        {
            random = null;
            listener = null;
            emitter = null;

            if (cues != null)
            {
                for (int i = 0; i < 4; i++)
                {
                    cues[i].theCue.Dispose();
                    cues[i].theCue = null;
                }
            }
            cues = null;

            if(hud!=null) hud.Dispose();
            hud = null;
            font = null;

            if (theB != null) theB.Dispose();
            theB = null;
            instanceTransforms = null;
            shadowTransforms = null;
            theLighting = null;
            instanceVertexBuffer = null;
            shadowVertexBuffer = null;
            colorVertexBuffer = null;

            UpdateStatesT.Enabled = false;
            UpdateStatesT.Dispose();
            UpdateStatesT = null;
            if (lensFlare != null && game.Components.Contains(lensFlare))
            {
                game.Components.Remove(lensFlare);
                #region Unload & dispose lensflare
                lensFlare.Unload();
                lensFlare.Dispose();
                lensFlare = null;
                #endregion
            }
            if(skyboxTexture!=null) skyboxTexture.Dispose();
            skyboxTexture = null;
            // heightMapInfo is unloaded and cleared here, so the later null check skips a second
            // unload.
            heightMapInfo.Unload();
            heightMapInfo = null;
            if (terrainIndexBuffer != null) terrainIndexBuffer.Dispose();
            terrainIndexBuffer = null;
            if (terrainVertexBuffer != null) terrainVertexBuffer.Dispose();
            terrainVertexBuffer = null;
            verticesList2.Clear();
            verticesList2 = null;
            vertices2 = null;
            verticesList3.Clear();
            verticesList3 = null;
            vertices3 = null;
            Content = null;
            camera = null;
            if(heightMapInfo!=null) heightMapInfo.Unload();
            heightMapInfo = null;
            terrainEffect = null;
            ourEffect = null;
            basicEffect = null;
            heightData = null;
            shade = null;
            if(heightMap!=null) heightMap.Dispose();
            heightMap = null;
            surfaceNormals = null;
            if (grassTexture != null) grassTexture.Dispose();
            grassTexture = null;
            if (sandTexture != null) sandTexture.Dispose();
            sandTexture = null;
            if (rockTexture != null) rockTexture.Dispose();
            rockTexture = null;
            if (snowTexture != null) snowTexture.Dispose();
            snowTexture = null;
            skyboxModel = null;
            ourGameObjects = null;
            terrainVertices = null;
            terrainIndices = null;
            // killTerrain runs after heightData has been dropped here; it only clears the physics
            // object's own references.
            killTerrain();
            instanceTransforms = null;
            shadowTransforms = null;
            theLighting = null;
            instanceVertexBuffer = null;
            shadowVertexBuffer = null;
            colorVertexBuffer = null;
            // The whole grid, ring included, is walked. Corner ring patches share their buffers
            // with core patches, and disposing those again does nothing.
            for (int i = 0; i < quadDivX + 2 * sideDepth; i++)
            {
                for (int j = 0; j < quadDivY + 2 * sideDepth; j++)
                {
                    if (quad[i, j].billboard != null) quad[i, j].billboard.Unload();
                    quad[i, j].billboard = null;
                    quad[i, j].terrainIndexBuffer.Dispose();
                    quad[i, j].terrainIndexBuffer = null;
                    quad[i, j].terrainVertexBuffer.Dispose();
                    quad[i, j].terrainVertexBuffer = null;
                    quad[i, j].tIndices = null;
                    quad[i, j].tVertices = null;
                }
            }
            quad = null;
            ocean = null;
            skyboxModel = null;
            theBox = null;
            theDirt = null;
            game = null;
            Content = null;
        }

        /// <summary>
        /// Empty; resources are released only by Unload.
        /// </summary>
        public void Dispose()
        {

        }




        /// <summary>
        /// Timer callback; each elapse reruns the line-of-sight test for all visible patches.
        /// </summary>
        public void UpdateStates(object source, Timer3.ElapsedEventArgs e)
        {
            passKill();
        }
    }
}
