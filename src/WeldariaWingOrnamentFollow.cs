/*
 * Rebinds painted body-skin vertices near the upper wing so they follow the wing bones. Apply
 * evaluates both meshes in model-root space at the current pose. It blends each vertex's body
 * weights with the weights of its nearest same-side wing triangle, in proportion to paint opacity.
 * It then rewrites the vertex in the new bind space so nothing moves at the current pose.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
namespace ZenreVex;
public static class WeldariaWingOrnamentFollow
{
    /// <summary>
    /// Weighted element-wise sum of up to four bone frames; zero weights are skipped and weights
    /// are not renormalized.
    /// </summary>
    static Matrix4x4 Skin(BoneWeight w, IList<Matrix4x4> frames)
    {
        Matrix4x4 m = default;
        int[] ids = [w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3];
        float[] weights = [w.weight0, w.weight1, w.weight2, w.weight3];
        for (int i = 0; i < 4; i++) if (weights[i] > 0) for (int e = 0; e < 16; e++) m[e] += frames[ids[i]][e] * weights[i];
        return m;
    }
    /// <summary>
    /// Closest point on triangle abc to p, found by testing the vertex, edge, then interior
    /// regions; bary returns its weights for a, b and c, and a degenerate triangle falls back to a.
    /// </summary>
    static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b, Vector3 c, out Vector3 bary)
    {
        Vector3 ab = b-a, ac = c-a, ap = p-a; float d1=Vector3.Dot(ab,ap), d2=Vector3.Dot(ac,ap);
        if (d1<=0&&d2<=0){bary=new(1,0,0);return a;}
        Vector3 bp=p-b; float d3=Vector3.Dot(ab,bp), d4=Vector3.Dot(ac,bp);
        if (d3>=0&&d4<=d3){bary=new(0,1,0);return b;}
        float vc=d1*d4-d3*d2; if (vc<=0&&d1>=0&&d3<=0){float v=d1/(d1-d3);bary=new(1-v,v,0);return a+ab*v;}
        Vector3 cp=p-c; float d5=Vector3.Dot(ab,cp), d6=Vector3.Dot(ac,cp);
        if (d6>=0&&d5<=d6){bary=new(0,0,1);return c;}
        float vb=d5*d2-d1*d6; if (vb<=0&&d2>=0&&d6<=0){float w=d2/(d2-d6);bary=new(1-w,0,w);return a+ac*w;}
        float va=d3*d6-d5*d4; if (va<=0&&d4-d3>=0&&d5-d6>=0){float w=(d4-d3)/((d4-d3)+(d5-d6));bary=new(0,1-w,w);return b+(c-b)*w;}
        float den=va+vb+vc; if(Mathf.Abs(den)<1e-16f){bary=new(1,0,0);return a;}
        float v2=vb/den, w2=vc/den; bary=new(1-v2-w2,v2,w2); return a+ab*v2+ac*w2;
    }
    /// <summary>
    /// Non-positive amounts are dropped so they never reach the top-four selection.
    /// </summary>
    static void Add(Dictionary<int,float> values, int id, float amount){ if(amount<=0)return; values.TryGetValue(id,out float old); values[id]=old+amount; }
    /// <summary>
    /// A non-null map translates wing bone indices into body bone slots.
    /// </summary>
    static void Weights(Dictionary<int,float> values, BoneWeight w, float amount, int[] map)
    {
        int[] ids={w.boneIndex0,w.boneIndex1,w.boneIndex2,w.boneIndex3}; float[] vs={w.weight0,w.weight1,w.weight2,w.weight3};
        for(int i=0;i<4;i++) Add(values,map==null?ids[i]:map[ids[i]],vs[i]*amount);
    }
    public static int Apply(GameObject model, SkinnedMeshRenderer body)
    {
        var wings = model.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r=>r.name=="SeashadePasSeul_Wings");
        // Returns 0 without changes when the wing renderer or the body is missing.
        if(!wings || !body)return 0;
        Mesh bm = body.sharedMesh; Vector3[] bv=bm.vertices, bn=bm.normals; Vector4[] bt=bm.tangents; BoneWeight[] bw=bm.boneWeights;
        Color[] bc=bm.colors;
        bool[] skin = new bool[bv.Length];
        // Only vertices of submeshes whose material name has this prefix are candidates for
        // rebinding.
        for(int s=0;s<bm.subMeshCount;s++) if(body.sharedMaterials[s].name.StartsWith("SeashadePasSeul_Body_29")) foreach(int i in bm.GetTriangles(s)) skin[i]=true;
        Matrix4x4 toRoot=model.transform.worldToLocalMatrix;
        var boneList=body.bones.ToList(); var bindList=bm.bindposes.ToList();
        // Root-space skinning frame per body bone; wing bones appended below extend this list
        // in the same order as boneList and bindList.
        List<Matrix4x4> frames=boneList.Select((b,i)=>toRoot*b.localToWorldMatrix*bindList[i]).ToList();
        int[] attachments=new int[wings.bones.Length];
        // Maps each wing bone to a body bone slot, appending missing ones with a bindpose
        // taken from the current pose so they start with no offset.
        for(int i=0;i<attachments.Length;i++){int n=boneList.IndexOf(wings.bones[i]); if(n<0){n=boneList.Count; Matrix4x4 bp=wings.bones[i].worldToLocalMatrix*body.localToWorldMatrix; boneList.Add(wings.bones[i]); bindList.Add(bp); frames.Add(toRoot*wings.bones[i].localToWorldMatrix*bp);} attachments[i]=n;}
        Mesh wm=wings.sharedMesh; var wf=wings.bones.Select((b,i)=>toRoot*b.localToWorldMatrix*wm.bindposes[i]).ToArray();
        Vector3[] wv=wm.vertices; BoneWeight[] ww=wm.boneWeights;
        // Wing vertices are skinned with the wing's own bindposes, landing in the same root space
        // as the body frames.
        Vector3[] wp=wv.Select((p,i)=>Skin(ww[i],wf).MultiplyPoint3x4(p)).ToArray();
        int[] wt=wm.triangles; var upperWing=new List<int>();
        // Keeps the start indices of triangles whose centroid height exceeds 0.88.
        for(int i=0;i<wt.Length;i+=3)if((wp[wt[i]].y+wp[wt[i+1]].y+wp[wt[i+2]].y)/3f>.88f)upperWing.Add(i);
        int changed=0;
        for(int i=0;i<bv.Length;i++) if(skin[i])
        {
            // Body paint uses the red vertex color as per-vertex opacity. Only visible paint moves with
            // wings; transparent/near-transparent paint remains on the body rig.
            float paint=bc.Length==bv.Length?Mathf.SmoothStep(0,1,bc[i].r):1;
            if(paint<.001f) continue;
            Matrix4x4 b=Skin(bw[i],frames); Vector3 world=b.MultiplyPoint3x4(bv[i]); float best=float.PositiveInfinity; int ti=-1; Vector3 bary=default;
            // Mathf.Sign returns 1 for zero, so vertices at x = 0 search the positive side.
            foreach(int c in upperWing) if(Mathf.Sign(wp[wt[c]].x)==Mathf.Sign(world.x)){ Vector3 q=Closest(world,wp[wt[c]],wp[wt[c+1]],wp[wt[c+2]],out Vector3 u); float d=(q-world).sqrMagnitude; if(d<best){best=d;ti=c;bary=u;}}
            if(ti<0)continue;
            var values=new Dictionary<int,float>(); Weights(values,bw[i],1-paint,null);
            // For example, paint 0.25 on a vertex fully on body bone 3, beside a triangle fully on
            // wing slot 10, gives {3: 0.75, 10: 0.25}.
            for(int k=0;k<3;k++)Weights(values,ww[wt[ti+k]],paint*bary[k],attachments);
            // Keeps the four largest influences, renormalized to sum to 1.
            var top=values.OrderByDescending(x=>x.Value).Take(4).ToArray(); float sum=top.Sum(x=>x.Value); if(sum<=0)continue;
            var nw=default(BoneWeight); for(int k=0;k<top.Length;k++){int id=top[k].Key; float v=top[k].Value/sum; if(k==0){nw.boneIndex0=id;nw.weight0=v;}else if(k==1){nw.boneIndex1=id;nw.weight1=v;}else if(k==2){nw.boneIndex2=id;nw.weight2=v;}else {nw.boneIndex3=id;nw.weight3=v;}}
            // Inverting the new frame keeps the vertex at its current root-space position while
            // later motion follows the blended bones; normals and tangents go the same way, and
            // tangent handedness is kept.
            Matrix4x4 inv=Skin(nw,frames).inverse; bv[i]=inv.MultiplyPoint3x4(world); if(bn.Length==bv.Length)bn[i]=inv.MultiplyVector(b.MultiplyVector(bn[i])).normalized; if(bt.Length==bv.Length){var t=bt[i];var tn=inv.MultiplyVector(b.MultiplyVector(new Vector3(t.x,t.y,t.z))).normalized;bt[i]=new Vector4(tn.x,tn.y,tn.z,t.w);} bw[i]=nw; changed++;
        }
        // Bones and bindposes are written together because wing slots were appended to both.
        bm.vertices=bv; if(bn.Length==bv.Length)bm.normals=bn; if(bt.Length==bv.Length)bm.tangents=bt; bm.boneWeights=bw; bm.bindposes=bindList.ToArray(); body.bones=boneList.ToArray(); body.quality=SkinQuality.Bone4; wings.quality=SkinQuality.Bone4; bm.RecalculateBounds();
        return changed;
    }
}
