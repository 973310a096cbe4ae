/*
 * Turns a mesh of triangle and quad faces into convex meshes: faces become triangle indices,
 * Compute yields hulls, and each hull becomes a new Mesh.
 */
using System.Collections.Generic;using System.Numerics;
namespace ZENTANOR.Core.Geometry.Collision;public static class VHACDProcessor{public static bool Compute(System.ReadOnlySpan<Vector3>vertices,System.ReadOnlySpan<int>triangleIndices,VHACDParameters parameters,out List<ConvexHullResult>hulls){var impl=new VHACDImpl();bool r=impl.Compute(vertices,triangleIndices,parameters);hulls=impl.GetResults();return r;}
/// <summary>
/// A face whose third and fourth indices match is one triangle; otherwise it is a quad split in
/// two, so (0,1,2,3) gives 0,1,2 and 0,2,3.
/// </summary>
public static bool GenerateConvexMeshes(Mesh mesh,VHACDParameters parameters,out List<Mesh>meshes){meshes=new();var faces=mesh.Faces;var verts=mesh.Vertices;if(verts.Count==0||faces.Count==0)return false;var idx=new List<int>(faces.Count*3);for(int i=0;i<faces.Count;i++){var f=faces[i];int a=(int)f.X,b=(int)f.Y,cc=(int)f.Z,d=(int)f.W;idx.Add(a);idx.Add(b);idx.Add(cc);if(cc!=d){idx.Add(a);idx.Add(cc);idx.Add(d);}}
// AsSpan views the lists' storage without copying, so they must not change during Compute.
if(!Compute(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(verts),System.Runtime.InteropServices.CollectionsMarshal.AsSpan(idx),parameters,out var hulls))return false;
// Output faces repeat I2 as W, which is the same triangle form the input loop reads.
for(int h=0;h<hulls.Count;h++){var src=hulls[h];var cm=new Mesh();cm.Vertices=new List<Vector3>(src.Vertices);var srcTris=src.Triangles;cm.Faces=new List<Vector4>(srcTris.Length);for(int t=0;t<srcTris.Length;t++)cm.Faces.Add(new Vector4(srcTris[t].I0,srcTris[t].I1,srcTris[t].I2,srcTris[t].I2));meshes.Add(cm);}
return true;}}
