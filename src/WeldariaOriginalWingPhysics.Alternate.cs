/*
 * Drives wing bones with a rigid-body simulation that runs in a private physics scene. Initialize
 * loads a per-bird JSON description from an embedded resource, builds one rigid body and collider
 * next to each named bone, and links the bodies with configurable joints. Step pins kinematic
 * bodies to the animated bones, runs capped substeps, clamps joint angles to their stored ranges
 * and writes the simulated rotations back onto the bones. ResetPose snaps bodies and wing bones
 * back to rest; it runs after large jumps, long frames, non-finite results, and on enable or
 * disable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace ZenreVex{[DefaultExecutionOrder(311)]public sealed class WeldariaOriginalWingPhysics:MonoBehaviour{[Serializable]public class BodyData{public string name,bone,marker;public int mode,shape,group,mask;public Vector3 size,offset;public Quaternion rotation;public float mass,linearDamping,angularDamping,bounce,friction,unit;}
/// <summary>
/// a and b index the body array. The rotation limits are radians, since they are converted with
/// Rad2Deg.
/// </summary>
[Serializable]public class JointData{public string name,marker;public int a,b;public Vector3 positionMin,positionMax,rotationMin,rotationMax,positionSpring,rotationSpring,offset;public Quaternion rotation;public float sourceUnit;}
/// <summary>
/// Rest and RestPosition are captured once at initialization. Applied holds the last simulated
/// local rotation, which is reapplied when Step runs twice in one frame. Only Wing bones, whose
/// names contain "WingA_", are reset or reapplied.
/// </summary>
[Serializable]public class Data{public BodyData[]bodies;public JointData[]joints;}private class Body{public BodyData Data;public Transform Bone;public Rigidbody Rb;public Vector3 RestPosition;public Quaternion Rest,Applied;public bool Wing;}
/// <summary>
/// FrameA and FrameB hold the rest joint orientation in each body's frame, so A.rotation*FrameA
/// equals B.rotation*FrameB at rest. Any difference between them measures joint bend.
/// </summary>
private class Link{public Body A,B;public JointData Data;public Quaternion FrameA,FrameB;}private Body[]bodies;private Link[]links;private Scene scene;private GameObject container;private PhysicsScene simulation;private bool initialized;private Vector3 previousPosition;private int lastFrame=-1;
public int BodyCount=>bodies?.Length??0;public int JointCount=>links?.Length??0;public float LargestColliderRadius{get;private set;}public float MaxSwing{get;private set;}public bool Finite{get;private set;}=true;public float LastMilliseconds{get;private set;}public float MaxLimitErrorDegrees{get;private set;}
public void Initialize(){
  if(initialized)return;
  // First throws if the object's name contains none of the three names; the first match wins.
  string bird=new[]{"FeatheredMurmurs","MoonlightWhispers","SeashadePasSeul"}.First(x=>name.Contains(x));string json;
  using(var s=typeof(WeldariaOriginalWingPhysics).Assembly.GetManifestResourceStream("ZenreVex.WingPhysics."+bird+".json"))using(var r=new StreamReader(s))json=r.ReadToEnd();
  var data=JsonUtility.FromJson<Data>(json);
  // When several bones share a name, only the first one found is kept.
  var bones=transform.GetComponentsInChildren<Transform>(true).GroupBy(t=>t.name).ToDictionary(g=>g.Key,g=>g.First());

  var wingRest=GetComponent<WeldariaWingRestPose>();
  // Positions are restored before the bones are sampled, so the captured rest values are clean.
  wingRest?.RestorePositions();
  // The instance id gives each component its own scene. Simulate then steps only these bodies.
  scene=SceneManager.CreateScene("Weldaria original wings "+GetInstanceID(),new CreateSceneParameters(LocalPhysicsMode.Physics3D));simulation=scene.GetPhysicsScene();
  container=new GameObject("Wing source rigid bodies");SceneManager.MoveGameObjectToScene(container,scene);bodies=new Body[data.bodies.Length];
  for(int i=0;i<bodies.Length;i++){var b=data.bodies[i];var bone=bones[b.bone];var body=new GameObject(b.bone);body.transform.SetParent(container.transform);body.transform.SetPositionAndRotation(bone.TransformPoint(b.offset),bone.rotation*b.rotation);
   // Sizes scale by unit times the absolute x scale. Size is treated as half extents, so the box
   // doubles it and swaps y and z. For the capsule, radius 0.1 and size.y 0.3 give a height of
   // 0.5.
   float u=b.unit*Mathf.Abs(transform.lossyScale.x);Vector3 size=b.size*u;LargestColliderRadius=Mathf.Max(LargestColliderRadius,size.x);if(b.shape==0)body.AddComponent<SphereCollider>().radius=Mathf.Max(size.x,.00001f);else if(b.shape==1)body.AddComponent<BoxCollider>().size=new Vector3(size.x,size.z,size.y)*2;else{var c=body.AddComponent<CapsuleCollider>();c.direction=2;c.radius=Mathf.Max(size.x,.00001f);c.height=Mathf.Max(size.y+size.x*2,c.radius*2);}
   // Mode 0 bodies are kinematic. Collisions are off, so only joints and the manual clamp shape
   // the motion.
   var rb=body.AddComponent<Rigidbody>();rb.mass=b.mass;rb.drag=Damping(b.linearDamping);rb.angularDrag=Damping(b.angularDamping);rb.isKinematic=b.mode==0;rb.useGravity=false;rb.detectCollisions=false;rb.solverIterations=12;rb.solverVelocityIterations=8;rb.maxAngularVelocity=30;
   bodies[i]=new Body{Data=b,Bone=bone,Rb=rb,RestPosition=bone.localPosition,Rest=bone.localRotation,Applied=bone.localRotation,Wing=b.bone.Contains("WingA_")};}
  // A joint is added only when B is dynamic, and linear motion is locked. X limits are negated and
  // swapped: a min of -0.5 and a max of 0.2 give a low limit of about -11.5° and a high limit of
  // 28.6°. Y and Z get a symmetric limit from the larger magnitude, and Step enforces the
  // asymmetric range by clamping.
  links=data.joints.Select(d=>{var A=bodies[d.a];var B=bodies[d.b];var full=B.Bone.TransformPoint(d.offset);var expectedRotation=B.Bone.rotation*d.rotation;var l=new Link{Data=d,A=A,B=B,FrameA=Quaternion.Inverse(A.Rb.rotation)*expectedRotation,FrameB=Quaternion.Inverse(B.Rb.rotation)*expectedRotation};if(d.b>=0&&B.Data.mode!=0){var j=B.Rb.gameObject.AddComponent<ConfigurableJoint>();j.connectedBody=A.Rb;j.autoConfigureConnectedAnchor=false;j.anchor=B.Rb.transform.InverseTransformPoint(full);j.connectedAnchor=A.Rb.transform.InverseTransformPoint(full);j.axis=l.FrameB*Vector3.right;j.secondaryAxis=l.FrameB*Vector3.forward;j.xMotion=j.yMotion=j.zMotion=ConfigurableJointMotion.Locked;j.angularXMotion=Motion(d.rotationMin.x,d.rotationMax.x);j.angularYMotion=Motion(d.rotationMin.y,d.rotationMax.y);j.angularZMotion=Motion(d.rotationMin.z,d.rotationMax.z);j.lowAngularXLimit=new SoftJointLimit{limit=-d.rotationMax.x*Mathf.Rad2Deg};j.highAngularXLimit=new SoftJointLimit{limit=-d.rotationMin.x*Mathf.Rad2Deg};j.angularYLimit=new SoftJointLimit{limit=Mathf.Max(Mathf.Abs(d.rotationMin.y),Mathf.Abs(d.rotationMax.y))*Mathf.Rad2Deg};j.angularZLimit=new SoftJointLimit{limit=Mathf.Max(Mathf.Abs(d.rotationMin.z),Mathf.Abs(d.rotationMax.z))*Mathf.Rad2Deg};j.enableCollision=false;j.enablePreprocessing=false;j.projectionMode=JointProjectionMode.PositionAndRotation;j.projectionDistance=.001f;j.projectionAngle=1f;}return l;}).ToArray();initialized=true;previousPosition=transform.position;ResetPose();}
/// <summary>
/// Damping maps a 0..1 factor to drag: 0 gives 0, 0.5 gives about 0.69, and 1 is capped near 13.8.
/// Signed turns 350 into -10.
/// </summary>
static ConfigurableJointMotion Motion(float lo,float hi){return Mathf.Abs(lo)+Mathf.Abs(hi)<.0000001f?ConfigurableJointMotion.Locked:ConfigurableJointMotion.Limited;}static float Damping(float source){return -Mathf.Log(Mathf.Max(.000001f,1-Mathf.Clamp01(source)));}static float Signed(float value){return value>180?value-360:value;}
/// <summary>
/// The pose resets on request, after a move of more than 1.5 units, or after a frame longer than
/// 0.15 s. A second call in the same frame only reapplies the stored pose. Wing bones return to
/// rest before kinematic bodies are pinned to them.
/// </summary>
public void Step(bool reset,float dt){Initialize();if(!isActiveAndEnabled)return;var wingRest=GetComponent<WeldariaWingRestPose>();wingRest?.RestorePositions();if(reset||(transform.position-previousPosition).sqrMagnitude>2.25f||Time.deltaTime>.15f){ResetPose();previousPosition=transform.position;lastFrame=Time.frameCount;return;}if(lastFrame==Time.frameCount){ApplyPose();return;}lastFrame=Time.frameCount;previousPosition=transform.position;long start=Stopwatch.GetTimestamp();foreach(var b in bodies)if(b.Wing)b.Bone.localRotation=b.Rest;
  foreach(var b in bodies)if(b.Data.mode==0){b.Rb.position=b.Bone.TransformPoint(b.Data.offset);b.Rb.rotation=b.Bone.rotation*b.Data.rotation;}
  // dt is capped at 1/30. For example, dt=1/60 gives 2 substeps of 1/120, and dt=0.1 gives 4
  // substeps of 1/120.
  int substeps=Mathf.Max(1,Mathf.CeilToInt(Mathf.Min(dt,1/30f)*120));float sub=Mathf.Min(dt,1/30f)/substeps;
  for(int s=0;s<substeps;s++){
   // Gravity is scaled so that unit*scale of 0.08 gets normal gravity.
   foreach(var b in bodies)if(b.Data.mode!=0)b.Rb.AddForce(Physics.gravity*(b.Data.unit*Mathf.Abs(transform.lossyScale.x)/.08f),ForceMode.Acceleration);
   simulation.Simulate(sub);
   // The relative joint angle is mapped with the same axis swap and negation used for the limits.
   // It is clamped, and B's rotation is rebuilt only when it left its range.
   foreach(var l in links)if(l.B.Data.mode!=0){var frame=l.A.Rb.rotation*l.FrameA;var rel=(Quaternion.Inverse(frame)*l.B.Rb.rotation*l.FrameB).eulerAngles;Vector3 e=new Vector3(-Signed(rel.x),-Signed(rel.z),-Signed(rel.y))*Mathf.Deg2Rad;Vector3 clamped=new Vector3(Mathf.Clamp(e.x,l.Data.rotationMin.x,l.Data.rotationMax.x),Mathf.Clamp(e.y,l.Data.rotationMin.y,l.Data.rotationMax.y),Mathf.Clamp(e.z,l.Data.rotationMin.z,l.Data.rotationMax.z));if((e-clamped).sqrMagnitude>1e-10f)l.B.Rb.rotation=frame*Quaternion.Euler(-clamped.x*Mathf.Rad2Deg,-clamped.z*Mathf.Rad2Deg,-clamped.y*Mathf.Rad2Deg)*Quaternion.Inverse(l.FrameB);}
  }
  // Simulated rotations are copied back to the bones. A NaN or infinite result sets Finite to
  // false and resets the pose.
  MaxSwing=0;MaxLimitErrorDegrees=0;foreach(var b in bodies){if(b.Data.mode==0)continue;b.Bone.rotation=b.Rb.rotation*Quaternion.Inverse(b.Data.rotation);b.Applied=b.Bone.localRotation;MaxSwing=Mathf.Max(MaxSwing,Quaternion.Angle(b.Rest,b.Applied));var q=b.Applied;if(float.IsNaN(q.x)||float.IsInfinity(q.x)){Finite=false;ResetPose();return;}}
  // Records the largest limit violation left after clamping, in degrees, as a diagnostic.
  foreach(var l in links)if(l.B.Data.mode!=0){var rel=(Quaternion.Inverse(l.A.Rb.rotation*l.FrameA)*l.B.Rb.rotation*l.FrameB).eulerAngles;Vector3 e=new Vector3(-Signed(rel.x),-Signed(rel.z),-Signed(rel.y))*Mathf.Deg2Rad;Vector3 clamped=new Vector3(Mathf.Clamp(e.x,l.Data.rotationMin.x,l.Data.rotationMax.x),Mathf.Clamp(e.y,l.Data.rotationMin.y,l.Data.rotationMax.y),Mathf.Clamp(e.z,l.Data.rotationMin.z,l.Data.rotationMax.z));MaxLimitErrorDegrees=Mathf.Max(MaxLimitErrorDegrees,(e-clamped).magnitude*Mathf.Rad2Deg);}
  // Mode 2 bodies have their position pinned back to the bone, while their rotation stays
  // simulated.
  foreach(var b in bodies)if(b.Data.mode==2)b.Rb.position=b.Bone.TransformPoint(b.Data.offset);
  LastMilliseconds=(float)((Stopwatch.GetTimestamp()-start)*1000d/Stopwatch.Frequency);}
void ApplyPose(){foreach(var b in bodies)if(b.Wing)b.Bone.localRotation=b.Applied;}
/// <summary>
/// Velocities are cleared only on dynamic bodies.
/// </summary>
public void ResetPose(){if(bodies==null)return;foreach(var b in bodies)if(b.Wing){b.Bone.localPosition=b.RestPosition;b.Bone.localRotation=b.Rest;b.Applied=b.Rest;}foreach(var b in bodies){b.Rb.position=b.Bone.TransformPoint(b.Data.offset);b.Rb.rotation=b.Bone.rotation*b.Data.rotation;if(!b.Rb.isKinematic){b.Rb.velocity=Vector3.zero;b.Rb.angularVelocity=Vector3.zero;}}MaxSwing=0;}
void OnEnable(){if(initialized)ResetPose();}void OnDisable(){if(initialized)ResetPose();}
/// <summary>
/// Tears down the bodies and unloads the private physics scene.
/// </summary>
void OnDestroy(){if(container)Destroy(container);if(scene.IsValid()&&scene.isLoaded)SceneManager.UnloadSceneAsync(scene);}
}}
