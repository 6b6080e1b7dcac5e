/*
 * Defines a vertex with position, normal, two four-component texture channels and two single
 * floats, spec and shade. It also defines the matching VertexDeclaration that the graphics device
 * uses to read these fields from a vertex buffer.
 */
using System; 
using Microsoft.Xna.Framework; 
using Microsoft.Xna.Framework.Graphics; 
    
namespace Xbox360Game1 
{ 
    public struct VertexMultitextured : IVertexType 
    {      
        public Vector3 Position; 
        public Vector3 Normal; 
        public Vector4 TextureCoordinate; 
        public Vector4 TexWeights; 

        public float spec, shade;

        /// <summary>
        /// 16 floats of 4 bytes each make 64, which is the last element's offset of 60 plus its 4
        /// bytes.
        /// </summary>
        public static readonly int SizeInBytes = (3 + 3 + 4 + 4 + 1 +1) * 4; 

        /// <summary>
        /// Offsets in floats (0, 3, 6, 10, 14 and 15) follow the field order. spec is sent as
        /// texture coordinate 2 and shade under the Depth usage.
        /// </summary>
        public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration 
        ( 
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0), 
            new VertexElement(sizeof(float) * 3, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0), 
            new VertexElement(sizeof(float) * 6, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate, 0), 
            new VertexElement(sizeof(float) * 10, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate, 1),
            new VertexElement(sizeof(float) * 14, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 2),

            new VertexElement(sizeof(float) * 15, VertexElementFormat.Single, VertexElementUsage.Depth, 0)

        ); 

        /// <summary>
        /// Sets shade to 1 and spec to 0.5.
        /// </summary>
        public VertexMultitextured(Vector3 pos, Vector3 norm, Vector4 coor, Vector4 weight, Vector3 tan, Vector3 bi) 
        { 
            Position = pos; 
            Normal = norm; 
            TextureCoordinate = coor; 
            TexWeights = weight;
            shade = 1; 
            spec = .50f; 

        } 

        VertexDeclaration IVertexType.VertexDeclaration 
        { 
            get { return VertexDeclaration; } 
        } 
    } 
}
