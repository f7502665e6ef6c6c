/*
 * Builds the whole night street scene at runtime and then animates its camera, lights and gate.
 * Build seeds Unity's random generator and sets up materials, fog, ambient light, sky, moon and
 * rim lights, the camera and the title card. It then lays out the street, the village houses or
 * fallback townhouses, the cathedral, gate, story figures, graveyard props, detail pieces and the
 * arrival bus. Static boxes made through Block or Part collect in a shared merge list, and
 * CombineArchitecture, called last, bakes them into one mesh per material. After Build, Tick runs
 * each frame for mood, camera, gate and lamps, while OpeningCamera drives the intro until
 * EndOpening restores the orthographic view.
 */
using UnityEngine.Rendering;
using System.Collections.Generic;
using UnityEngine;

namespace Jalrotec {
/// <summary>
/// Build must run before Tick, OpeningCamera, Mood or KeepOutsideBus, because those read the
/// camera, lights, sky and bus that Build creates. Game must be assigned beforehand, since
/// StreetObstacles registers obstacles with it and Tick reads its OpeningView flag.
/// </summary>
public class WorldBuilder : MonoBehaviour {
 /// <summary>
 /// Loaded from Resources in Build. When the asset is absent this stays null, BuildVillageHouse
 /// returns false for every house, and the procedural townhouses and facades are used instead.
 /// </summary>
 VillageLibrary village;
 /// <summary>
 /// Gate, Priest and Chest are created in Build. Gate is not merged, so it can still move, and Tick
 /// slides it up 6 units while GateOpen is true and back to 0 when it is false.
 /// </summary>
 public Game Game; public Transform Gate,Priest,Chest; public Camera Camera; public GameObject Backdrop; public bool GateOpen;
 /// <summary>
 /// Objects on this layer are culled whenever the opening camera is within .85 units of the hero's
 /// eye. The title backdrop also sits on this layer, so it is hidden at those moments too.
 /// </summary>
 public const int FigureLayer = 8;
 /// <summary>
 /// lamps, lampPoints and lampPower are parallel lists: index i in all three describes the same
 /// point light, and only LightAt appends to them, always together. merge holds boxes that are
 /// waiting to be baked; CombineArchitecture destroys them and clears the list.
 /// </summary>
 Material stone,dark,trim,roof,iron,gold,window,paving,moss; readonly List<Light> lamps=new();readonly List<Vector3> lampPoints=new();readonly List<float> lampPower=new();readonly List<GameObject> merge=new();Light sun,rim;Material sky;
 public ScreenGrade Grade;
 /// <summary>
 /// Snapshot of the night lighting, captured in Build after every setting is applied. Mood eases
 /// back toward these values whenever the title mood is off.
 /// </summary>
 Color baseFog,baseSky,baseEquator,baseGround,baseSun,baseZenith,baseHorizon,baseSkyGlow,baseCloud,baseSkyFloor;float baseFogStart,baseFogEnd,baseSunPower;
 /// <summary>
 /// Assigned by BuildArrivalBus near the end of Build; it is null before that.
 /// </summary>
 public Transform ArrivalBus {get;private set;}
 public bool UsingImportedBus {get;private set;}
 /// <summary>
 /// Both members dereference ArrivalBus, so they need BuildArrivalBus to have run. BusExit sits at
 /// the bus's door column (x 2.65, the same as the steps) and one unit out toward -z. BusBounds is
 /// an 8 × 3.3 × 2.55 box centred 1.65 up, built from the bus position alone. It therefore assumes
 /// the bus keeps its unrotated layout.
 /// </summary>
 public Vector3 BusExit=>ArrivalBus.position+new Vector3(2.65f,.72f,-1f);public Bounds BusBounds=>new(ArrivalBus.position+new Vector3(0,1.65f,0),new(8,3.3f,2.55f));
 /// <summary>
 /// The bus is placed at local (-2.1, 0, 5.15) under the builder. Its long axis runs along x, with
 /// the nose at about +4 and the rear at about -4, and its width spans roughly ±1.25 in z.
 /// </summary>
 void BuildArrivalBus(){ArrivalBus=new GameObject("Martial arts tour bus").transform;ArrivalBus.SetParent(transform,false);ArrivalBus.localPosition=new Vector3(-2.1f,0,5.15f);
  // Coach-tour proportions: low wine body, ivory roof, tinted windows and a luggage bay, parked on the approach typical of a night city bus.
  Material ivory=Art.Mat("Tour bus ivory",new Color(.63f,.64f,.58f)),wine=Art.Mat("Tour bus wine stripe",new Color(.27f,.065f,.075f)),glass=Art.Mat("Tour bus blue glass",new Color(.055f,.13f,.18f)),black=Art.Mat("Bus rubber",new Color(.018f,.023f,.026f)),steel=Art.Mat("Bus brushed steel",new Color(.32f,.37f,.40f)),lamp=Art.Mat("Bus headlamp",new Color(.9f,.76f,.47f),true),amber=Art.Mat("Bus cabin warm light",new Color(.74f,.42f,.16f),true),red=Art.Mat("Bus tail lamp",new Color(.65f,.03f,.025f),true);
  // Each box is parented to the bus but also queued in merge. CombineArchitecture then bakes it in
  // world space and destroys it, so moving ArrivalBus after Build does not carry these boxes
  // along.
  void Part(string name,Vector3 position,Vector3 size,Material material){merge.Add(Art.Box(name,position,size,material,ArrivalBus));}
  // A shipped model replaces the fallback primitives; primitives remain for projects imported without its texture/mesh.
  var modelPrefab=Resources.Load<GameObject>("Environment/ArrivalBus");UsingImportedBus=modelPrefab;
  // UsingImportedBus takes the implicit Unity object-to-bool test, so it is true only when the
  // prefab loaded. In that case none of the primitive body inside the else block is built.
  if(modelPrefab)Instantiate(modelPrefab,ArrivalBus,false);else{
   // Two-part body: luggage compartment with narrow service doors and a windowed passenger cabin.
   Part("Bus chassis",new Vector3(0,.57f,0),new Vector3(7.7f,.26f,2.3f),black);
   // Luggage body and nose together run from x -3.9 to about 4, with the nose set 0.85 deep at the
   // front.
   Part("Bus luggage body",new Vector3(-.95f,1.06f,0),new Vector3(5.9f,.86f,2.48f),ivory);Part("Bus front nose",new Vector3(3.57f,1.03f,0),new Vector3(.85f,.8f,2.48f),ivory);
   Part("Passenger aisle floor",new Vector3(0,.91f,0),new Vector3(7.7f,.1f,2.25f),black);Part("Tour bus roof",new Vector3(0,3.03f,0),new Vector3(7.9f,.25f,2.5f),ivory);Part("Roof air conditioning",new Vector3(-.7f,3.23f,0),new Vector3(2.1f,.25f,1.38f),steel);
   Part("Rear wall",new Vector3(-3.9f,1.88f,0),new Vector3(.13f,2.25f,2.45f),ivory);Part("Rear glass",new Vector3(-3.98f,2.26f,0),new Vector3(.03f,.95f,1.94f),glass);
   Part("Front windshield",new Vector3(3.87f,2.19f,0),new Vector3(.08f,1.38f,2.23f),glass);Part("Windshield divider",new Vector3(3.93f,2.19f,0),new Vector3(.04f,1.38f,.05f),steel);
   // side is -1 or 1 and mirrors every flank piece. Despite its name, the local y carries the z
   // offset of ±1.255 for that flank.
   foreach(int side in new[]{-1,1}){float y=side*1.255f;Part("Coach belt stripe",new Vector3(-.53f,1.3f,y),new Vector3(6.75f,.32f,.035f),wine);Part("Window sill",new Vector3(-.65f,1.66f,y),new Vector3(6.5f,.18f,.08f),ivory);
    // The five windows are centred at x = -3.15 + i*1.19, giving -3.15, -1.96, -0.77, 0.42 and
    // 1.61. Each has a pillar 0.57 to its left and a luggage seam and handle below it.
    for(int i=0;i<5;i++){float x=-3.15f+i*1.19f;Part("Passenger window",new Vector3(x,2.25f,y),new Vector3(1.08f,1.02f,.045f),glass);Part("Window pillar",new Vector3(x-.57f,2.22f,y),new Vector3(.1f,1.25f,.1f),ivory);
     Part("Luggage hatch seam",new Vector3(x,.98f,y),new Vector3(.022f,.57f,.04f),steel);Part("Luggage handle",new Vector3(x+.12f,1.12f,y),new Vector3(.22f,.03f,.045f),steel);}
    // A Unity cylinder's axis is its local y, so the 90° x rotation lays each wheel across z. A
    // scale of 1.1 × .14 gives a diameter of 1.1 and a thickness of .28, since the primitive is 2
    // units tall. The collider is destroyed so the wheel carries no physics, and the wheel is
    // queued in merge by hand because it is not made through Part.
    foreach(float wheelX in new[]{-2.55f,1.35f}){GameObject tyre=GameObject.CreatePrimitive(PrimitiveType.Cylinder);tyre.name="Coach wheel";tyre.transform.SetParent(ArrivalBus,false);tyre.transform.localPosition=new Vector3(wheelX,.55f,y);tyre.transform.localRotation=Quaternion.Euler(90,0,0);tyre.transform.localScale=new Vector3(1.1f,.14f,1.1f);Object.Destroy(tyre.GetComponent<Collider>());tyre.GetComponent<Renderer>().sharedMaterial=black;merge.Add(tyre);
      // Hubs sit .15 further out along the flank's z so they show on the tyre face.
      GameObject hub=GameObject.CreatePrimitive(PrimitiveType.Cylinder);hub.name="Wheel hub";hub.transform.SetParent(ArrivalBus,false);hub.transform.localPosition=new Vector3(wheelX,.55f,y+side*.15f);hub.transform.localRotation=Quaternion.Euler(90,0,0);hub.transform.localScale=new Vector3(.55f,.025f,.55f);Object.Destroy(hub.GetComponent<Collider>());hub.GetComponent<Renderer>().sharedMaterial=steel;merge.Add(hub);}
    Part("Headlight",new Vector3(4.02f,1.14f,side*.85f),new Vector3(.06f,.24f,.45f),lamp);Part("Tail light",new Vector3(-4,1.09f,side*.94f),new Vector3(.04f,.42f,.18f),red);
    Part("Wing mirror arm",new Vector3(3.8f,2.38f,side*1.42f),new Vector3(.09f,.09f,.48f),steel);Part("Wing mirror",new Vector3(3.8f,2.2f,side*1.62f),new Vector3(.13f,.45f,.2f),black);}}
  // Everything from here to the sign is built in both cases, so the door, steps, bumper, grille
  // and destination board also overlay the imported model.
  Part("Door recess",new Vector3(2.65f,1.66f,.23f),new Vector3(.97f,1.65f,.06f),black);Part("Entrance warm ceiling",new Vector3(2.65f,2.89f,-.7f),new Vector3(.74f,.03f,.54f),amber);
  // Three steps rise .21 each while moving .25 toward the bus. Step 0 sits at (y .21, z -1.54) and
  // step 2 at (y .63, z -1.04).
  for(int step=0;step<3;step++)Part("Bus entrance step",new Vector3(2.65f,.21f+step*.21f,-1.54f+step*.25f),new Vector3(.91f,.17f,.48f),steel);
  Part("Folded open bus door",new Vector3(3.23f,1.82f,-1.27f),new Vector3(.14f,2.05f,.3f),ivory);Part("Door front pillar",new Vector3(3.45f,2.03f,-1.24f),new Vector3(.13f,1.94f,.13f),ivory);Part("Door rear pillar",new Vector3(2.09f,2.03f,-1.24f),new Vector3(.13f,1.94f,.13f),ivory);
  Part("Front bumper",new Vector3(4,.64f,0),new Vector3(.18f,.17f,2.52f),steel);Part("Coach radiator grille",new Vector3(4.02f,.97f,0),new Vector3(.04f,.34f,.88f),black);Part("Destination board",new Vector3(3.93f,2.84f,0),new Vector3(.05f,.22f,1.34f),black);
  // The sign is a live TextMesh child of the bus and is not merged, so it keeps following the bus
  // transform. Its renderer uses the font's own material so the glyph atlas matches the text.
  GameObject signGo=new GameObject("Martial arts tour sign");signGo.transform.SetParent(ArrivalBus,false);signGo.transform.localPosition=new Vector3(-.8f,1.31f,-1.282f);var sign=signGo.AddComponent<TextMesh>();sign.text="MARTIAL ARTS TOUR";sign.font=Resources.Load<Font>("Fonts/Jalrotec");sign.fontSize=64;sign.characterSize=.055f;sign.anchor=TextAnchor.MiddleCenter;sign.color=new Color(.93f,.88f,.71f);signGo.GetComponent<Renderer>().sharedMaterial=sign.font.material;}
 /// <summary>
 /// Expand takes a full size change, so clearance*2 widens the box by clearance on each side in x
 /// and z only. Any point on or outside that footprint comes back unchanged, whatever its height.
 /// </summary>
 public Vector3 KeepOutsideBus(Vector3 p,float clearance){var b=BusBounds;b.Expand(new Vector3(clearance*2,0,clearance*2));if(p.x<=b.min.x||p.x>=b.max.x||p.z<=b.min.z||p.z>=b.max.z)return p;
  // The point is pushed to the nearest face, with ties resolved in the order north (min z), south,
  // west, east. Example: with b.min.z = 4 and p.z = 4.3, north is .3; if that is the smallest gap,
  // p.z becomes 4 and x is kept.
  float west=p.x-b.min.x,east=b.max.x-p.x,north=p.z-b.min.z,south=b.max.z-p.z,min=Mathf.Min(west,east,north,south);if(min==north)p.z=b.min.z;else if(min==south)p.z=b.max.z;else if(min==west)p.x=b.min.x;else p.x=b.max.x;return p;}
 /// <summary>
 /// Counts houses that completed BuildVillageHouse; it stays 0 when no village library is present.
 /// </summary>
 public int VillageBuildings{get;private set;}
 /// <summary>
 /// Incremented once per library piece Spawn instantiates, before the pieces are merged and
 /// destroyed.
 /// </summary>
 public int VillageModules{get;private set;}
 /// <summary>
 /// Union of the bounds of every combined house renderer; it keeps its default value until the
 /// first house is built.
 /// </summary>
 public Bounds VillageBounds{get;private set;}
 public bool HasVillage=>village;
 // One house = modular walls, windows, roof and balcony pieces from the village library, combined into one mesh per material.
 bool BuildVillageHouse(float x,int index){if(!village)return false;
  // Houses stand at z 14.2, behind the street, and their names count from 1 while index counts
  // from 0.
  House house;house.builder=this;house.root=new GameObject("Village house "+(index+1));house.root.transform.SetParent(transform,false);house.root.transform.localPosition=new Vector3(x,0,14.2f);
  // The index cycles the house type: index%3 of 0 gives 6 wide and 3 floors, 1 gives 8 wide and 2
  // floors, and 2 gives 6 wide and 2 floors. Every house is 8 deep.
  int width=index%3==1?8:6,depth=8,floors=index%3==0?3:2;house.pieces=new List<GameObject>();
  // Each floor is 3 units tall, so a 3-floor house has its roof at y 9.
  for(int level=0;level<floors;level++){float y=level*3.0f;
   // Modules are 2 units wide, with centres from -width/2+1. For width 6 they are -2, 0 and 2, and
   // the door module width/4 is 1 (x 0). For width 8 the door module is 2 (x 1). Only odd houses
   // get thin shuttered windows, and only above the ground floor.
   for(int module=0;module<width/2;module++){float lx=-width/2f+1+module*2,front=-depth/2f;bool door=level==0&&module==width/4,shutters=index%2==1&&level>0;string material=level==0?"UnevenBrick":"Plaster";
    string window=door?"Door_Round":shutters?"Window_Thin_Round":"Window_Wide_Flat";
    // Front walls face -z (yaw 180), toward the street.
    Spawn("Wall_"+material+"_"+window,new Vector3(lx,y,front),180,ref house);
    // The frame, door and window inserts sit a few hundredths in front of the wall face, and the
    // door leaf is shifted .52 left of the module centre. Open shutters follow a checkerboard on
    // (module + level + index) parity.
    if(door){Spawn("DoorFrame_Round_WoodDark",new Vector3(lx,y,front-.02f),180,ref house);Spawn("Door_1_Round",new Vector3(lx-.52f,y,front-.015f),180,ref house);}else{Spawn(shutters?"Window_Thin_Round1":"Window_Wide_Flat1",new Vector3(lx,y,front-.01f),180,ref house);if((module+level+index)%2==0)Spawn(shutters?"WindowShutters_Thin_Round_Open":"WindowShutters_Wide_Flat_Open",new Vector3(lx,y,front-.03f),180,ref house);}
    // Back wall at z +4, facing +z.
    Spawn("Wall_"+material+"_Straight",new Vector3(lx,y,depth/2f),0,ref house);}
   // Side walls sit at x = ±width/2, with yaw ±90, as four modules per side at z -3, -1, 1 and 3.
   // The ground floor is brick; upper floors alternate wood grid and plain plaster.
   foreach(int side in new[]{-1,1})for(int i=0;i<depth/2;i++)Spawn(level==0?"Wall_UnevenBrick_Straight":i%2==0?"Wall_Plaster_WoodGrid":"Wall_Plaster_Straight",new Vector3(side*width/2f,y,-depth/2f+1+i*2),side*90,ref house);}
  // The roof piece is chosen to match the 8- or 6-wide footprint and sits on top of the last
  // floor.
  float top=floors*3;Spawn(width==8?"Roof_RoundTiles_8x8":"Roof_RoundTiles_6x8",new Vector3(0,top,0),0,ref house);
  // Gable fronts close both ends of the roof, one facing -z and one facing +z.
  Spawn(width==8?"Roof_Front_Brick8":"Roof_Front_Brick6",new Vector3(0,top,-depth/2f),180,ref house);Spawn(width==8?"Roof_Front_Brick8":"Roof_Front_Brick6",new Vector3(0,top,depth/2f),0,ref house);
  // Even-indexed houses get a floor plate and balcony at y 3, the first upper floor, 0.8 in front
  // of the façade.
  if(index%2==0){Spawn("Floor_WoodDark",new Vector3(1,3,-depth/2-.8f),0,ref house);Spawn("Balcony_Cross_Straight",new Vector3(1,3,-depth/2-.8f),180,ref house);}
  // Pieces are merged per material across submeshes, so a multi-material prefab splits into
  // several groups.
  var groups=new Dictionary<Material,List<CombineInstance>>();
  // Each submesh i is paired with sharedMaterials[i]. The transform maps the piece into house-root
  // space, so the combined mesh can sit under the root at identity.
  foreach(var piece in house.pieces)foreach(var mf in piece.GetComponentsInChildren<MeshFilter>()){var materials=mf.GetComponent<MeshRenderer>().sharedMaterials;for(int i=0;i<mf.sharedMesh.subMeshCount;i++){var material=materials[i];if(!groups.TryGetValue(material,out var list))groups.Add(material,list=new List<CombineInstance>());list.Add(new CombineInstance{mesh=mf.sharedMesh,subMeshIndex=i,transform=house.root.transform.worldToLocalMatrix*mf.transform.localToWorldMatrix});}}
  // UInt32 indices allow more than 65535 vertices in one merged mesh. UploadMeshData(true) drops
  // the CPU copy, so these meshes are not readable afterwards. The first renderer seeds
  // VillageBounds directly instead of encapsulating, so the default zero box at the origin never
  // enters the union.
  foreach(var group in groups){var mesh=new Mesh{name="Village house "+index+" "+group.Key.name,indexFormat=UnityEngine.Rendering.IndexFormat.UInt32};mesh.CombineMeshes(group.Value.ToArray());mesh.UploadMeshData(true);var go=new GameObject(group.Key.name);go.transform.SetParent(house.root.transform,false);go.AddComponent<MeshFilter>().sharedMesh=mesh;var renderer=go.AddComponent<MeshRenderer>();renderer.sharedMaterial=group.Key;renderer.shadowCastingMode=ShadowCastingMode.On;renderer.receiveShadows=true;if(VillageBuildings==0&&VillageBounds.size==Vector3.zero)VillageBounds=renderer.bounds;else{var bounds=VillageBounds;bounds.Encapsulate(renderer.bounds);VillageBounds=bounds;}}
  // Destroy only takes effect at the end of the frame, so the pieces are deactivated first to keep
  // them from rendering alongside the merged copy.
  foreach(var piece in house.pieces){piece.SetActive(false);Destroy(piece);}VillageBuildings++;return true;}
 /// <summary>
 /// Passed by ref through Spawn; root parents every piece, and pieces lists the objects to merge
 /// and then destroy.
 /// </summary>
 struct House{public WorldBuilder builder;public GameObject root;public List<GameObject>pieces;}
 /// <summary>
 /// The prefab's own local offset and rotation are turned by yaw before p is added, so any pivot
 /// offset authored in the library piece rotates with the wall.
 /// </summary>
 void Spawn(string name,Vector3 p,float yaw,ref House house){var piece=Object.Instantiate(village.Find(name),house.root.transform);piece.name=name;var r=Quaternion.Euler(0,yaw,0);piece.transform.localPosition=p+r*piece.transform.localPosition;piece.transform.localRotation=r*piece.transform.localRotation;house.pieces.Add(piece);VillageModules++;}
 /// <summary>
 /// The fixed seed makes every random height, prop and moss seam identical on each run. Every
 /// Random call below, including those in Graveyard, shares this one sequence, so adding or
 /// reordering calls shifts the whole layout.
 /// </summary>
 public void Build(){Random.InitState(91926);
  #region Materials
  // A muted candlelit limestone palette: dark wet streets, ox-blood slate, oak, brass and stained glass.
  stone=Art.Mat("Ash limestone",new Color(.165f,.180f,.210f));dark=Art.Mat("Black stone",new Color(.098f,.108f,.138f));trim=Art.Mat("Carved stone",new Color(.245f,.250f,.270f));roof=Art.Mat("Ox blood roof",new Color(.125f,.055f,.066f));
  iron=Art.Mat("Wrought iron",new Color(.035f,.045f,.050f));gold=Art.Mat("Aged brass",new Color(.45f,.28f,.10f));window=Art.Mat("Crimson glass",new Color(.55f,.07f,.07f),true);paving=Art.Mat("Paving",new Color(.15f,.155f,.175f));moss=Art.Mat("Moss",new Color(.135f,.18f,.14f));
  // Trilight ambient plus linear fog from 22 to 70 units; these become the night baseline captured
  // a few steps later.
  RenderSettings.ambientMode=UnityEngine.Rendering.AmbientMode.Trilight;RenderSettings.ambientSkyColor=new Color(.24f,.232f,.305f);RenderSettings.ambientEquatorColor=new Color(.142f,.138f,.188f);RenderSettings.ambientGroundColor=new Color(.062f,.06f,.082f);RenderSettings.fog=true;RenderSettings.fogMode=FogMode.Linear;RenderSettings.fogColor=new Color(.1f,.065f,.1f);RenderSettings.fogStartDistance=22;RenderSettings.fogEndDistance=70;
  // Base sky colours are kept in fields before being pushed to the material, so Mood can later
  // blend back to them.
  sky=new Material(Shader.Find("Jalrotec/NightSky")){name="Eclipse sky"};baseZenith=new Color(.075f,.072f,.12f);baseHorizon=new Color(.188f,.136f,.186f);baseSkyGlow=new Color(.47f,.23f,.12f);baseCloud=new Color(.255f,.195f,.235f);baseSkyFloor=new Color(.108f,.074f,.104f);sky.SetColor("_Zenith",baseZenith);sky.SetColor("_Horizon",baseHorizon);sky.SetColor("_Glow",baseSkyGlow);sky.SetColor("_Cloud",baseCloud);sky.SetColor("_Ground",baseSkyFloor);RenderSettings.skybox=sky;
  // Soft, very-high-resolution shadows with raised normal bias on the main directional moonlight.
  sun=new GameObject("Moonlight").AddComponent<Light>();sun.type=LightType.Directional;sun.color=new Color(.7f,.79f,1f);sun.intensity=1.24f;sun.transform.rotation=Quaternion.Euler(42,-35,0);sun.shadows=LightShadows.Soft;sun.shadowBias=.025f;sun.shadowNormalBias=.18f;sun.shadowResolution=UnityEngine.Rendering.LightShadowResolution.VeryHigh;
  rim=new GameObject("Crimson rim").AddComponent<Light>();rim.type=LightType.Directional;rim.color=new Color(1,.4f,.27f);rim.intensity=.15f;rim.transform.rotation=Quaternion.Euler(20,150,0);
  // This snapshot must follow every lighting assignment above, since Mood treats these values as
  // the night target.
  baseFog=RenderSettings.fogColor;baseSky=RenderSettings.ambientSkyColor;baseEquator=RenderSettings.ambientEquatorColor;baseGround=RenderSettings.ambientGroundColor;baseFogStart=RenderSettings.fogStartDistance;baseFogEnd=RenderSettings.fogEndDistance;baseSun=sun.color;baseSunPower=sun.intensity;
  #endregion
  // Fixed orthographic three-quarter camera: x right, north forecourt architecture visible behind, hero remains compact in the lower third.
  var cam=new GameObject("Fixed tracking camera");Camera=cam.AddComponent<Camera>();cam.AddComponent<AudioListener>();
  // The background colour matches the fog, and Mood keeps them matched afterwards.
  Camera.clearFlags=CameraClearFlags.Skybox;Camera.backgroundColor=RenderSettings.fogColor;Camera.allowHDR=true;Camera.allowMSAA=true;Grade=cam.AddComponent<ScreenGrade>();
  // 8.8 is only the starting size; Tick eases it toward 6.8, 8 or 7.4.
  Camera.orthographic=true;Camera.orthographicSize=8.8f;Camera.nearClipPlane=.2f;Camera.farClipPlane=160;cam.transform.position=new Vector3(5,11,-17);cam.transform.LookAt(new Vector3(5,1,1));
  // The title key art sits on a tinted card in camera space, hidden until the title screen shows it.
  Backdrop=GameObject.CreatePrimitive(PrimitiveType.Quad);Backdrop.name="Title backdrop";Object.Destroy(Backdrop.GetComponent<Collider>());Backdrop.layer=FigureLayer;
  // A dark tint scales the key art down, and shadows are off so the card never casts onto the
  // scene.
  var art=Resources.Load<Texture2D>("Art/TitleNight");var m=new Material(Shader.Find("Sprites/Default")){name="Title key art",mainTexture=art,color=new Color(.52f,.42f,.44f,1)};Backdrop.GetComponent<Renderer>().sharedMaterial=m;Backdrop.GetComponent<Renderer>().shadowCastingMode=ShadowCastingMode.Off;
  // The card sits 46 units ahead of the camera. 17.6*1024/576 ≈ 31.3 keeps a 16:9 width-to-height
  // ratio at 17.6 units tall. Being a camera child, it follows every camera move.
  Backdrop.transform.SetParent(cam.transform,false);Backdrop.transform.localPosition=new Vector3(0,0,46);Backdrop.transform.localScale=new Vector3(17.6f*1024/576,17.6f,1);Backdrop.SetActive(false);
  #region Street
  // Centred at x 70 with length 162, the foundation spans x -11 to 151 under the whole playable
  // street.
  Block("Street foundation",new Vector3(70,-.42f,0),new Vector3(162,.8f,15.6f),dark);
  // A raked paving course with moss joints runs the length of the street.
  for(float px=-8;px<151;px+=2)for(int pz=-6;pz<=6;pz+=2){var stoneTone=(px+pz)%6==0?stone:paving;Block("Hand laid paving",new Vector3(px+((pz%4!=0)?.35f:0),-.04f,pz),new Vector3(1.94f,.12f,1.93f),stoneTone);if(Random.value<.04f)Block("Moss seam",new Vector3(px,.024f,pz),new Vector3(.8f,.012f,.04f),moss);}
  // Curbs every 4 units along both street edges at z ±7.5.
  for(int x=-8;x<150;x+=4){Block("Curb",new Vector3(x,0,7.5f),new Vector3(3.92f,.35f,.45f),trim);Block("Curb",new Vector3(x,0,-7.5f),new Vector3(3.92f,.35f,.45f),trim);}
  // Random.Range with int arguments returns integers, so heights are 9 to 17. Windows start at y 3
  // and stop below h-1, at z 19.45 on the silhouettes' front face.
  for(int x=-24;x<172;x+=7){float h=Random.Range(9,18);Block("Old city silhouette",new Vector3(x,h*.5f,23),new Vector3(6,h,7),dark);Roof(new Vector3(x,h,23),6.5f,6,8,roof);for(int y=3;y<h-1;y+=3)for(int wx=-1;wx<=1;wx++)Block("Distant amber pane",new Vector3(x+wx*1.5f,y,19.45f),new Vector3(.25f,.65f,.04f),gold);}
  // When the village library is present its houses replace the procedural townhouses on the same x lines.
  village=Resources.Load<VillageLibrary>("Environment/Village");if(village)Block("Village courtyard foundation",new Vector3(29,-.17f,16.5f),new Vector3(88,.3f,18),paving);
  // x runs -7, 5, …, 65, giving indexes (x+7)/12 of 0 to 6, so seven houses. h is drawn before the
  // village check, so the random sequence that follows is the same whether or not the library
  // loaded.
  for(int x=-7;x<71;x+=12){float h=Random.Range(6,10);if(!BuildVillageHouse(x,(x+7)/12)){Block("Townhouse",new Vector3(x,h*.5f,13.3f),new Vector3(8,h,6),stone);Roof(new Vector3(x,h,13.3f),9,3.6f,7,roof);for(int y=2;y<h;y+=3)for(int wx=-1;wx<=1;wx++){Arch(new Vector3(x+wx*2.3f,y-1,10.23f),.6f,1.6f,.14f,trim);Block("Recess",new Vector3(x+wx*2.3f,y-.2f,10.3f),new Vector3(.78f,1.4f,.08f),dark);Block("Warm window",new Vector3(x+wx*2.3f,y-.12f,10.21f),new Vector3(.25f,.7f,.05f),gold);}Block("Cornice",new Vector3(x,h-.15f,9.95f),new Vector3(8.7f,.3f,.6f),trim);}}
  // Lamps every 9 units from x -3 to 75, each followed by eight spindles and a 7-unit rail just
  // behind the curb.
  for(int x=-3;x<78;x+=9){Lamp(new Vector3(x,0,7.1f));for(int s=0;s<8;s++)Block("Iron fence spindle",new Vector3(x+s,1.05f,7.9f),new Vector3(.055f,2,.055f),iron);Block("Fence rail",new Vector3(x+3.5f,1.6f,7.9f),new Vector3(7,.06f,.06f),iron);}
  #endregion
  #region Cathedral
  // The nave is centred at x 131, beyond the gate at 77.
  Block("Cathedral nave",new Vector3(131,7,16.3f),new Vector3(35,14,10),dark);Block("Cathedral facade",new Vector3(131,6,10.8f),new Vector3(36,12,1.4f),stone);
  // x runs 116 to 146 in steps of 5, giving seven buttresses, each with a window bay 2.5 to its
  // right.
  for(int x=116;x<=146;x+=5){Block("Buttress",new Vector3(x,5,9.6f),new Vector3(1.1f,10,2.5f),trim);Roof(new Vector3(x,10,9.6f),1.8f,2,2.8f,dark);Arch(new Vector3(x+2.5f,3,10),1.25f,5.9f,.25f,trim);Block("Stained glass",new Vector3(x+2.5f,5.8f,10.03f),new Vector3(1.4f,4.7f,.1f),window);Block("Mullion",new Vector3(x+2.5f,5.5f,9.87f),new Vector3(.13f,5,.12f),dark);Block("Mullion cross",new Vector3(x+2.5f,6,9.85f),new Vector3(1.7f,.15f,.12f),dark);}
  // Two bell towers, at 115 and 147, frame the façade, each topped by a gold cross at y 26.
  foreach(int x in new[]{115,147}){Block("Bell tower",new Vector3(x,9,13.3f),new Vector3(5,18,6),stone);Roof(new Vector3(x,18,13.3f),6.5f,8,7,roof);Arch(new Vector3(x,12,10.1f),1.4f,4,.3f,trim);Block("Cross",new Vector3(x,26,13.3f),new Vector3(.22f,2,.25f),gold);Block("Cross arms",new Vector3(x,26.3f,13.3f),new Vector3(1.25f,.2f,.25f),gold);}
  // The moon is parented directly and not merged.
  Art.Sphere("Blood moon",new Vector3(18,18,34),Vector3.one*7.8f,Art.Mat("Eclipsed moon",new Color(.64f,.16f,.12f),true),transform);
  #endregion
  #region Gate at x=77
  // Gate bars are made with Art.Box under Gate instead of Block, so they stay out of merge and can
  // move with the gate.
  Gate=new GameObject("Sealed cathedral gate").transform;Gate.SetParent(transform);Gate.position=new Vector3(77,0,0);
  // Fifteen bars, one per unit from z -7 to 7.
  for(int z=-7;z<=7;z++)Art.Box("Gate bar",new Vector3(0,2.4f,z),new Vector3(.16f,4.8f,.11f),iron,Gate);
  Art.Box("Gate brace",new Vector3(0,3,0),new Vector3(.18f,.16f,15.6f),gold,Gate);
  // The piers go through Block and are merged, so they stay fixed while the gate slides.
  foreach(int z in new[]{-6,6}){Block("Gate pier",new Vector3(77,3,z),new Vector3(1.4f,6,1.4f),stone);Lamp(new Vector3(76,0,z));}
  #endregion
  #region Narrative figures
  Block("Sanctuary carpet",new Vector3(34,.034f,3.4f),new Vector3(7,.015f,3.5f),roof);
  // The priest figure at x 34 is turned 180° to face -z.
  Priest=new GameObject("Father Ilarion").transform;Priest.position=new Vector3(34,0,3.4f);Art.Model("Priest",Priest,1.15f);Priest.rotation=Quaternion.Euler(0,180,0);Art.Ring("Sanctuary circle",new Vector3(34,0,2.4f),2.1f,new Color(.63f,.45f,.19f),.035f);
  // Three candles at x 33.5, 34 and 34.5.
  for(int i=-1;i<=1;i++)Candle(new Vector3(34+i*.5f,.1f,4.4f));
  // A second, static priest model near the gate; it is not stored in a field.
  var priestStage=new GameObject("Father before the gate").transform;priestStage.position=new Vector3(74,0,3.8f);Art.Model("Priest",priestStage,1.15f);priestStage.rotation=Quaternion.Euler(0,180,0);for(int i=-1;i<=1;i++)Candle(new Vector3(74+i*.4f,.1f,4.6f));
  // The coffer boxes are children of Chest and not merged, so moving or removing Chest moves or
  // removes them.
  Chest=new GameObject("Hidden reliquary").transform;Chest.SetParent(transform);Chest.position=new Vector3(19,0,-4.6f);Art.Box("Coffer",new Vector3(0,.4f,0),new Vector3(1.1f,.75f,.65f),roof,Chest);Art.Box("Coffer lid",new Vector3(0,.82f,0),new Vector3(1.2f,.12f,.73f),gold,Chest);
  #endregion
  // Rotation is set on the returned block before merging; CombineArchitecture reads
  // localToWorldMatrix at bake time, so the tilt is kept.
  for(int i=0;i<34;i++){float x=Random.Range(-4,146);float z=Random.value>.5?6.7f:-6.7f;Block("Broken masonry",new Vector3(x,.16f,z),new Vector3(Random.Range(.2f,.6f),.3f,Random.Range(.3f,.7f)),stone).transform.rotation=Quaternion.Euler(0,Random.Range(0,180),Random.Range(-15,15));}
  Block("Cathedral aisle",new Vector3(131,.027f,0),new Vector3(33,.012f,3.4f),roof);foreach(float z in new[]{-1.8f,1.8f})Block("Aisle brass inlay",new Vector3(131,.034f,z),new Vector3(33,.01f,.035f),gold);
  // Streetlamps flank both sides of the cathedral approach.
  for(int x=120;x<148;x+=8){Lamp(new Vector3(x,0,-7.2f));Lamp(new Vector3(x,0,7.3f));}
  // Order matters here. Graveyard registers obstacles and adds lights; DetailArchitecture cages
  // every light point recorded so far; the bus adds its own merge entries; and CombineArchitecture
  // must come last so every queued box is baked.
  Graveyard();DetailArchitecture();BuildArrivalBus();CombineArchitecture();
 }
 #region Graveyard
 // Prop sets for street obstacles: tall pieces and low filler.
 readonly string[] tallProps={"bench","bench-damaged","coffin","coffin-old","column-large"};
 /// <summary>
 /// Low filler pieces; StreetObstacles picks from these when a draw is not tall and gives them the
 /// smaller collision radius.
 /// </summary>
 readonly string[] filler={"rocks","rocks-tall","urn-square","grave-border","debris"};
 /// <summary>
 /// lean is an x-axis tilt in degrees. The result is null when the prefab is missing.
 /// </summary>
 GameObject Prop(string name,Vector3 p,float yaw,float scale=1,float lean=0){
  // One shared atlas material is created lazily on the first call and reused for every prop.
  if(!propSkin){propSkin=new Material(Shader.Find("Standard")){name="Graveyard atlas",mainTexture=Resources.Load<Texture2D>("Props/colormap"),color=new Color(.52f,.54f,.64f)};propSkin.SetFloat("_Glossiness",.05f);}
  // Callers that need the object, such as StreetObstacles, skip the obstacle when this returns
  // null.
  var prefab=Resources.Load<GameObject>("Props/"+name);if(!prefab)return null;
  // The scale argument replaces the prefab root's own scale instead of multiplying it.
  var o=Instantiate(prefab,p,Quaternion.Euler(lean,yaw,0),transform);o.name=name;o.transform.localScale=Vector3.one*scale;
  // Every child renderer is forced onto the shared atlas. Props are never queued in merge and
  // remain separate objects.
  foreach(var r in o.GetComponentsInChildren<Renderer>())r.sharedMaterial=propSkin;
  return o;}
 Material propSkin;
 // Benches, coffins, columns, rocks and urns alternate sides of the street and block movement; the shrine and gate areas stay clear.
 void StreetObstacles(){float side=1;for(float x=12;x<146;x+=Random.Range(7f,11f)){
   // Keeps clear ±6 around the shrine at 34, ±5 around the gate priest at 74 and ±4 around the
   // gate at 77.
   if(Mathf.Abs(x-34)<6||Mathf.Abs(x-74)<5||Mathf.Abs(x-77)<4)continue;
   // Obstacles sit 2.6 to 4.6 units off the centreline; about 55% are tall pieces.
   side=-side;float z=side*Random.Range(2.6f,4.6f);bool tall=Random.value<.55f;
   string n=tall?tallProps[Random.Range(0,tallProps.Length)]:filler[Random.Range(0,filler.Length)];
   float scale=tall?Random.Range(1,1.3f):Random.Range(.9f,1.25f);
   // Benches and coffins stay roughly parallel to the street, facing 0 or 180 with up to 18° of
   // jitter; other props get any yaw.
   float yaw=n.StartsWith("bench")||n.StartsWith("coffin")?(Random.value<.5f?0:180)+Random.Range(-18f,18f):Random.Range(0,360);
   // Columns are laid on their side with a 90° lean.
   var go=Prop(n,new Vector3(x,0,z),yaw,scale,n=="column-large"?90:0);if(!go)continue;
   // Collision radius is .95 × scale for tall pieces, .62 × scale for filler and 1.15 × scale for
   // columns. Example: a bench at scale 1.2 gets r = 1.14.
   float r=(tall?.95f:.62f)*scale;if(n=="column-large")r=1.15f*scale;Game.AddObstacle(new Vector3(x,0,z),r);}}
 // Iron fences at z=±8.7 frame the street; gravestones, crypts and pines fill the yards beyond.
 void Graveyard(){
  string[] stones={"gravestone-bevel","gravestone-broken","gravestone-cross","gravestone-round","gravestone-wide","gravestone-decorative","cross","cross-column","pillar-obelisk"};
  // Fence sections every 2.1 units on both sides at z ±8.7, with about 18% damaged; the +z row is
  // turned 180°.
  for(float x=-6;x<150;x+=2.1f)foreach(float z in new[]{-8.7f,8.7f})Prop(Random.value<.18f?"iron-fence-damaged":"iron-fence",new Vector3(x,0,z),z>0?180:0,1.05f);
  // Border columns every 14 units on both fence lines.
  for(float x=-4;x<150;x+=14)foreach(float z in new[]{-8.7f,8.7f})Prop("iron-fence-border-column",new Vector3(x,0,z),0,1.05f);
  // Gravestones grow denser toward the cathedral, each drawn from the full stone set.
  for(int i=0;i<52;i++){float x=Random.Range(-4f,146f);float density=Mathf.InverseLerp(20,100,x);if(Random.value>.25f+density*.75f)continue;float side=Random.value>.38f?1:-1;float z=side*Random.Range(9.2f,10.9f);Prop(stones[Random.Range(0,stones.Length)],new Vector3(x,0,z),Random.Range(0,360),Random.Range(1.15f,1.55f),Random.Range(-7f,7f));if(Random.value<.35f)Prop("grave-border",new Vector3(x,0,z-side*1.1f),side>0?0:180);}
  // Crypts stand only on the +z side, from x 26 onward, 11.2 to 12.6 out.
  for(float x=26;x<146;x+=Random.Range(9f,15f))Prop(Random.value<.5f?"crypt-small":"crypt-a",new Vector3(x,0,Random.Range(11.2f,12.6f)),180,Random.Range(1.1f,1.4f));
  // Twenty pines on the +z side: about 40% crooked, 30% fallen and 30% upright.
  for(int i=0;i<20;i++)Prop(Random.value<.4f?"pine-crooked":Random.value<.5f?"pine-fall":"pine",new Vector3(Random.Range(-6f,148f),0,Random.Range(11,13.5f)),Random.Range(0,360),Random.Range(1.3f,2.1f));
  // Rocks, debris and urns scatter along the fences.
  for(int i=0;i<30;i++){float side=Random.value>.5f?1:-1;var w=new Vector3(Random.Range(-4f,146f),0,side*Random.Range(7.9f,8.5f));float k=Random.value;Prop(k<.22f?"rocks":k<.4f?"rocks-tall":k<.58f?"debris":k<.72f?"debris-wood":k<.84f?"urn-round":"urn-square",w,Random.Range(0,360),Random.Range(.7f,1.1f));}
  // Benches stand along the +z fence line only, about 40% of them damaged.
  for(float x=6;x<146;x+=Random.Range(13f,21f))Prop("bench"+(Random.value<.4f?"-damaged":""),new Vector3(x,0,8.3f),180,1);
  // Fire baskets and candle lanterns along the fences give warm focal points.
  for(float x=2;x<146;x+=Random.Range(16f,26f)){var bp=new Vector3(x,0,(Random.value>.72f?-1:1)*8.4f);Prop("fire-basket",bp,Random.Range(0,360),1.05f);LightAt(bp+Vector3.up*1.1f,6.6f,2.2f);}
  // Candle lanterns run only along the -z side at z -9.1; each one also adds a point light to the
  // lamp lists.
  for(float x=-2;x<148;x+=Random.Range(11f,17f)){var lp=new Vector3(x,0,-9.1f);Prop("lantern-candle",lp,Random.Range(0,360),1.15f);LightAt(lp+Vector3.up*.8f,6.4f,1.7f);}
  // Obstacles are placed after the scatter, so their random draws come later in the seeded
  // sequence.
  StreetObstacles();
  // The altar and two candle clusters stand just behind the priest at x 34.
  Prop("altar-stone",new Vector3(34,0,5.2f),180,1.1f);Prop("candle-multiple",new Vector3(32.6f,0,5),0,1.2f);Prop("candle-multiple",new Vector3(35.4f,0,5),0,1.2f);
  // Coffins sit at z ±8.64 (5.4 × 1.6) and columns at z ±10.26 (5.4 × 1.9), flanking the gate at x
  // 77.
  foreach(float z in new[]{-5.4f,5.4f}){Prop("coffin-old",new Vector3(79,0,z*1.6f),Random.Range(0,360),1);Prop("column-large",new Vector3(77,0,z*1.9f),0,1.1f);}
 }
 #endregion
 #region Small reusable pieces
 /// <summary>
 /// The box is queued for merging and will be destroyed by CombineArchitecture, so callers must
 /// finish any changes to it, such as rotation, within Build.
 /// </summary>
 GameObject Block(string n,Vector3 p,Vector3 s,Material m){var g=Art.Box(n,p,s,m,transform);merge.Add(g);return g;}
 // Triangular roof ridge directly above a rectangular hall.
 void Roof(Vector3 p,float w,float h,float d,Material m){var mesh=new Mesh{vertices=new[]{new Vector3(-w/2,0,-d/2),new Vector3(w/2,0,-d/2),new Vector3(0,h,-d/2),new Vector3(-w/2,0,d/2),new Vector3(w/2,0,d/2),new Vector3(0,h,d/2)},triangles=new[]{0,2,1,3,4,5,0,3,5,0,5,2,1,2,5,1,5,4}};mesh.RecalculateNormals();var g=new GameObject("Steep slate roof");g.transform.SetParent(transform);g.transform.position=p;g.AddComponent<MeshFilter>().sharedMesh=mesh;g.AddComponent<MeshRenderer>().sharedMaterial=m;merge.Add(g);}
 // Two full limestone shafts plus tapered, mortar-spaced voussoirs form an unmistakable pointed window.
 void Arch(Vector3 p,float w,float h,float thick,Material m){Block("Arch shaft",p+new Vector3(-w,h*.34f,0),new Vector3(thick,h*.68f,.3f),m);Block("Arch shaft",p+new Vector3(w,h*.34f,0),new Vector3(thick,h*.68f,.3f),m);for(int side=-1;side<=1;side+=2)for(int i=0;i<8;i++){float a=i/8f,b=(i+1)/8f;Vector3 pa=p+new Vector3(side*w*(1-a*a),h*(.67f+.33f*a),0),pb=p+new Vector3(side*w*(1-b*b),h*(.67f+.33f*b),0);var voussoir=Block("Pointed arch voussoir",(pa+pb)*.5f,new Vector3(thick,(pb-pa).magnitude+.045f,.32f),m);voussoir.transform.rotation=Quaternion.FromToRotation(Vector3.up,(pb-pa).normalized);}}
 /// <summary>
 /// Each lamp light sits 3.5 up with range 9.6 and base power 3.5, the value Tick later scales for
 /// flicker.
 /// </summary>
 void Lamp(Vector3 p){Block("Lamp post",p+Vector3.up*1.7f,new Vector3(.1f,3.4f,.1f),iron);Block("Lamp plinth",p+Vector3.up*.22f,new Vector3(.45f,.44f,.45f),dark);Block("Lantern crown",p+Vector3.up*3.9f,new Vector3(.58f,.13f,.58f),iron);Block("Lantern ember",p+Vector3.up*3.6f,new Vector3(.3f,.48f,.3f),Art.Mat("Candle flame",new Color(1,.47f,.12f),true));LightAt(p+Vector3.up*3.5f,9.6f,3.5f);}
 /// <summary>
 /// The candle stick is merged, while the flame sphere stays a separate child.
 /// </summary>
 void Candle(Vector3 p){Block("Votive candle",p+Vector3.up*.27f,new Vector3(.09f,.54f,.09f),trim);Art.Sphere("Small flame",p+Vector3.up*.57f,new Vector3(.09f,.2f,.09f),Art.Mat("Candle flame",new Color(1,.47f,.12f),true),transform);LightAt(p+Vector3.up*.6f,3.8f,2.1f);}
 /// <summary>
 /// Every light is appended to all three lists in the same order. Tick pairs lamps[i] with
 /// lampPoints[i] and lampPower[i], and DetailArchitecture cages every recorded point.
 /// </summary>
 void LightAt(Vector3 p,float range,float power){var l=new GameObject("Candlelight").AddComponent<Light>();l.transform.position=p;l.color=new Color(1,.54f,.25f);l.range=range;l.intensity=power;l.type=LightType.Point;lamps.Add(l);lampPoints.Add(p);lampPower.Add(power);}
 /// <summary>
 /// Boxes are grouped by shared material and baked with world matrices. The new object is made at
 /// the world origin and SetParent keeps its world pose, so the baked vertices land in place. Each
 /// entry needs a MeshFilter and Renderer, and only submesh 0 is taken.
 /// </summary>
 void CombineArchitecture(){var groups=new Dictionary<Material,List<CombineInstance>>();foreach(var g in merge){var m=g.GetComponent<Renderer>().sharedMaterial;if(!groups.ContainsKey(m))groups[m]=new List<CombineInstance>();groups[m].Add(new CombineInstance{mesh=g.GetComponent<MeshFilter>().sharedMesh,transform=g.transform.localToWorldMatrix});Destroy(g);}foreach(var group in groups){var mesh=new Mesh{indexFormat=UnityEngine.Rendering.IndexFormat.UInt32};mesh.CombineMeshes(group.Value.ToArray());var o=new GameObject(group.Key.name+" architecture");o.transform.SetParent(transform);o.AddComponent<MeshFilter>().sharedMesh=mesh;o.AddComponent<MeshRenderer>().sharedMaterial=group.Key;}merge.Clear();}
 #endregion
 #region Title and story mood
 // Blend fog, ambient light, sun, rim and sky between the crimson title mood and the stored night settings.
 void Mood(bool title,float dt){float amount=1-Mathf.Exp(-dt*2.4f);
  // The title mood pulls the fog in to 5–44 units for a closer, redder haze.
  RenderSettings.fogColor=Color.Lerp(RenderSettings.fogColor,title?new Color(.125f,.03f,.04f):baseFog,amount);RenderSettings.fogStartDistance=Mathf.Lerp(RenderSettings.fogStartDistance,title?5:baseFogStart,amount);RenderSettings.fogEndDistance=Mathf.Lerp(RenderSettings.fogEndDistance,title?44:baseFogEnd,amount);
  RenderSettings.ambientSkyColor=Color.Lerp(RenderSettings.ambientSkyColor,title?new Color(.165f,.072f,.082f):baseSky,amount);RenderSettings.ambientEquatorColor=Color.Lerp(RenderSettings.ambientEquatorColor,title?new Color(.09f,.04f,.05f):baseEquator,amount);RenderSettings.ambientGroundColor=Color.Lerp(RenderSettings.ambientGroundColor,title?new Color(.036f,.015f,.02f):baseGround,amount);
  // Rim light heads to 1.25 for the title and .5 at night, and the camera background keeps
  // tracking the fog colour.
  sun.color=Color.Lerp(sun.color,title?new Color(.88f,.5f,.44f):baseSun,amount);sun.intensity=Mathf.Lerp(sun.intensity,title?.52f:baseSunPower,amount);rim.intensity=Mathf.Lerp(rim.intensity,title?1.25f:.5f,amount);Camera.backgroundColor=RenderSettings.fogColor;
  // Skipped when the sky shader was not found.
  if(sky){
    sky.SetColor("_Zenith",Color.Lerp(sky.GetColor("_Zenith"),title?new Color(.05f,.018f,.024f):baseZenith,amount));
    sky.SetColor("_Horizon",Color.Lerp(sky.GetColor("_Horizon"),title?new Color(.135f,.036f,.042f):baseHorizon,amount));
    sky.SetColor("_Glow",Color.Lerp(sky.GetColor("_Glow"),title?new Color(.36f,.085f,.055f):baseSkyGlow,amount));
    sky.SetColor("_Cloud",Color.Lerp(sky.GetColor("_Cloud"),title?new Color(.15f,.055f,.058f):baseCloud,amount));
    sky.SetColor("_Ground",Color.Lerp(sky.GetColor("_Ground"),title?new Color(.046f,.014f,.019f):baseSkyFloor,amount));
    // The star layer dims to .25 on the title screen and returns to full at night.
    sky.SetFloat("_Stars",Mathf.Lerp(sky.GetFloat("_Stars"),title?.25f:1,amount));
  }
 }
 // The gameplay camera chases the hero; the boss fight pulls it back toward the cathedral. Nearby lamps flicker, distant ones switch off.
 public void Tick(Vector3 player,float dt,bool boss,bool title=false){Mood(title,dt);
  // While Game.OpeningView is true, the projection is left to OpeningCamera; otherwise EndOpening
  // restores the orthographic setup every tick.
  if(!Game.OpeningView)EndOpening();
  // The anchor leads the player by 3 in x, clamped to 5–136, and follows 38% of the player's z
  // within ±2.5. Example: player at (40, 0, 4) gives anchor (43, 1.1, 1.52). In the boss fight it
  // is moved 48% of the way toward (133, 1.4, 0).
  Vector3 anchor=new(Mathf.Clamp(player.x+3,5,136),1.1f,Mathf.Clamp(player.z*.38f,-2.5f,2.5f));if(boss)anchor=Vector3.Lerp(anchor,new Vector3(133,1.4f,0),.48f);
  // Position eases at rate 3.3 and rotation at rate 4, while the size uses dt*2 as a plain lerp
  // factor. The boss offset lifts and pulls the camera back further.
  var offset=boss?new Vector3(-1,15,-20):new Vector3(0,11,-17);Camera.transform.position=Vector3.Lerp(Camera.transform.position,anchor+offset,1-Mathf.Exp(-dt*3.3f));Camera.transform.rotation=Quaternion.Slerp(Camera.transform.rotation,Quaternion.LookRotation(anchor-Camera.transform.position),1-Mathf.Exp(-dt*4));Camera.orthographicSize=Mathf.Lerp(Camera.orthographicSize,title?7.4f:boss?8:6.8f,dt*2);
  // The gate eases toward y 6 when open and back to 0 otherwise.
  if(Gate)Gate.position=Vector3.Lerp(Gate.position,new Vector3(77,GateOpen?6:0,0),dt*2);
  // Only lamps within 22 units of the player in x are enabled, and their power flickers between
  // 0.74 and 1.20 times base. The noise input is offset per index and driven by unscaled time, so
  // flicker continues while time is paused. Lamps that are turned off keep their last intensity.
  for(int i=0;i<lamps.Count;i++){bool near=Mathf.Abs(lampPoints[i].x-player.x)<22;lamps[i].enabled=near;if(near)lamps[i].intensity=lampPower[i]*(.74f+Mathf.PerlinNoise(i*7.31f,Time.unscaledTime*1.9f)*.46f);} }
 // Opening shot: glide into the hero's eye view, then lift and pull out to the chase view while blending the perspective projection into the orthographic one.
 public void OpeningCamera(Player hero,float time){if(time<Game.BusArrivalDuration){float glide=Mathf.SmoothStep(0,1,Mathf.Clamp01((time-2.65f)/.65f));Vector3 orbitA=new Vector3(5.8f,3.7f,-5.3f),orbitB=hero.EyePosition+Vector3.right*.12f;Camera.transform.SetPositionAndRotation(Vector3.Lerp(orbitA,orbitB,glide),Quaternion.Slerp(Quaternion.LookRotation(new Vector3(-.9f,1.45f,4.6f)-orbitA),Quaternion.LookRotation(new Vector3(1,-.035f,0)),glide));Camera.ResetProjectionMatrix();Camera.orthographic=false;Camera.nearClipPlane=.12f;Camera.fieldOfView=Mathf.Lerp(58,66,glide);Camera.cullingMask=Vector3.Distance(Camera.transform.position,orbitB)<.85f?-1&~(1<<FigureLayer):-1;return;}
  // After BusArrivalDuration the first branch is done: it had held the bus-side view and then
  // glided into the hero's eye between 2.65 s and 3.3 s. From here time counts from 0 again, and
  // the camera starts from that eye point.
  time-=Game.BusArrivalDuration;Vector3 hidden=hero.EyePosition+Vector3.right*.12f,low=hero.Position+new Vector3(-4.8f,3.2f,-1.15f),focus=hero.Position+new Vector3(1.6f,1.5f,0);Vector3 anchor=new(Mathf.Clamp(hero.Position.x+3,5,136),1.1f,Mathf.Clamp(hero.Position.z*.38f,-2.5f,2.5f)),chase=anchor+new Vector3(0,11,-17);Quaternion wide=Quaternion.LookRotation(new Vector3(1,-.035f,0)),close=Quaternion.LookRotation(focus-low),follow=Quaternion.LookRotation(anchor-chase);
  // lift runs from 0.8 s to 2.7 s, moving from the eye to a low shot behind the hero. pull runs
  // from 3.35 s to 6.0 s, moving from there to the chase position Tick uses. Both use nested lerp
  // and slerp.
  float lift=Mathf.SmoothStep(0,1,Mathf.Clamp01((time-.8f)/1.9f)),pull=Mathf.SmoothStep(0,1,Mathf.Clamp01((time-3.35f)/2.65f));Vector3 p=Vector3.Lerp(Vector3.Lerp(hidden,low,lift),chase,pull);Quaternion r=Quaternion.Slerp(Quaternion.Slerp(wide,close,lift),follow,pull);Camera.transform.SetPositionAndRotation(p,r);
  // fit is the vertical field of view that spans ±6.8 units at the current distance, matching the
  // orthographic size. Example: distance 20 gives 2·atan(0.34) ≈ 37.6°. Distance is floored at 1.
  Camera.nearClipPlane=.12f;Camera.orthographic=false;Camera.orthographicSize=6.8f;float distance=Vector3.Distance(p,Vector3.Lerp(focus,anchor,pull));float fit=2*Mathf.Atan(6.8f/Mathf.Max(1,distance))*Mathf.Rad2Deg;Camera.fieldOfView=Mathf.Lerp(Mathf.Lerp(66,55,lift),fit,pull);
  // Between 4.45 s and 6.0 s, each element of the perspective matrix, scaled by 1/distance, is
  // blended toward the orthographic matrix. At the end the projection equals the ortho view, so
  // the hand-off to EndOpening does not jump.
  Matrix4x4 originalPerspective=Matrix4x4.Perspective(Camera.fieldOfView,Camera.aspect,.12f,Camera.farClipPlane),targetOrtho=Matrix4x4.Ortho(-6.8f*Camera.aspect,6.8f*Camera.aspect,-6.8f,6.8f,.2f,Camera.farClipPlane);float projection=Mathf.SmoothStep(0,1,Mathf.Clamp01((time-4.45f)/1.55f));Matrix4x4 matrix=new();for(int i=0;i<16;i++){float scaled=originalPerspective[i]/Mathf.Max(1,distance);matrix[i]=Mathf.Lerp(scaled,targetOrtho[i],projection);}Camera.projectionMatrix=matrix;Camera.cullingMask=Vector3.Distance(p,hidden)<.85f?-1&~(1<<FigureLayer):-1;}
 /// <summary>
 /// Drops the custom projection matrix and restores orthographic mode with the usual 0.2 near
 /// plane.
 /// </summary>
 public void EndOpening(){Camera.ResetProjectionMatrix();Camera.orthographic=true;Camera.nearClipPlane=.2f;}
 #endregion
 // Extra detail: doors, balconies, crates, lantern cages, lancets, mosaic and drains share pooled materials and combined meshes.
 void DetailArchitecture(){
  // Detail materials are created locally for this pass and shared by every block below.
  var walnut=Art.Mat("Weathered walnut",new Color(.19f,.10f,.065f));var amber=Art.Mat("Amber lantern glass",new Color(1,.49f,.12f),true);var midnightGlass=Art.Mat("Midnight stained glass",new Color(.12f,.34f,.58f),true);var pale=Art.Mat("Pale limestone",new Color(.265f,.275f,.295f));
  // Fallback house fronts when no village library is loaded; market crates stand before every house.
  for(int x=-7;x<71;x+=12){
   // Generic wood/limestone facades remain only if an import fails; the library already supplies beveled articulated doors and frames.
   if(!HasVillage){Arch(new Vector3(x,0,8.58f),.82f,2.85f,.23f,trim);Block("Recessed oak door",new Vector3(x,1.17f,8.55f),new Vector3(1.3f,2.35f,.12f),walnut);for(int i=-2;i<=2;i++)Block("Door carved panel",new Vector3(x+i*.22f,1.2f,8.45f),new Vector3(.025f,2.1f,.04f),gold);Block("Stone threshold",new Vector3(x,.1f,8),new Vector3(2.1f,.24f,1.05f),pale);Block("Stone doorstep",new Vector3(x,.025f,7.52f),new Vector3(2.3f,.12f,.35f),trim);
    // Alternating quoins and a delicate iron balcony frame the upper fascia on the repeated houses.
    foreach(int side in new[]{-1,1}){for(int i=0;i<12;i++)Block("Corner quoins",new Vector3(x+side*3.83f,.34f+i*.54f,8.91f),new Vector3(i%2==0?.52f:.72f,.46f,.19f),pale);Block("Balcony ledge",new Vector3(x+side*2.3f,3.95f,8.23f),new Vector3(1.8f,.2f,1.05f),trim);for(int i=-3;i<=3;i++)Block("Balcony ironwork",new Vector3(x+side*2.3f+i*.24f,4.43f,7.83f),new Vector3(.035f,.84f,.035f),iron);Block("Balcony handrail",new Vector3(x+side*2.3f,4.85f,7.83f),new Vector3(1.8f,.07f,.07f),iron);}}
   // Three crates sit in front of every house slot at x+2.5, x+3.17 and x+3.84, with or without
   // the village library.
   for(int i=0;i<3;i++){float crateX=x+2.5f+i*.67f;Block("Market packing crate",new Vector3(crateX,.34f,7.2f),new Vector3(.6f,.65f,.57f),walnut);
    // Two straps on each crate's street-facing side.
    for(int s=-1;s<=1;s+=2)Block("Crate iron strap",new Vector3(crateX+s*.2f,.34f,6.9f),new Vector3(.045f,.65f,.035f),iron);}}
  // Every light point gets four iron cage corners, a lower rim and an amber core around its flame.
  foreach(var lanternPoint in lampPoints.ToArray()){for(int corner=0;corner<4;corner++){float a=(corner%2==0?-.23f:.23f),b=(corner<2?-.23f:.23f);Block("Lantern iron corner",lanternPoint+new Vector3(a,.1f,b),new Vector3(.04f,.58f,.04f),iron);}Block("Lantern lower rim",lanternPoint+new Vector3(0,-.19f,0),new Vector3(.57f,.07f,.57f),iron);Block("Lantern amber core",lanternPoint+new Vector3(0,.1f,0),new Vector3(.25f,.46f,.25f),amber);}
  // Carved buttress collars, triple lancets with a blue centre light, sills and an aisle mosaic line x=80..110.
  for(int x=80;x<=110;x+=5){for(int i=0;i<4;i++)Block("Buttress carved collar",new Vector3(x,.8f+i*2.35f,8.1f),new Vector3(1.38f,.21f,2.7f),pale);for(int i=-1;i<=1;i++){Block("Stained glass lancet",new Vector3(x+2.5f+i*.41f,5.75f,8.54f),new Vector3(.31f,4,.045f),i==0?midnightGlass:window);Arch(new Vector3(x+2.5f+i*.41f,6.25f,8.45f),.18f,1.32f,.045f,gold);}Block("Window carved sill",new Vector3(x+2.5f,3.07f,8.42f),new Vector3(2.3f,.22f,.55f),trim);for(int side=-1;side<=1;side+=2)for(int i=0;i<4;i++)Block("Aisle mosaic",new Vector3(x+i*.8f,.043f,side*1.58f),new Vector3(.3f,.012f,.19f),i%2==0?gold:trim);}
  // Drains at z ±5.65 span x -9.5 to 109.5, with one slot every unit from -7 to 110.
  foreach(float z in new[]{-5.65f,5.65f}){Block("Drain channel",new Vector3(50,.013f,z),new Vector3(119,.023f,.22f),iron);for(int x=-7;x<111;x++)Block("Drain slot",new Vector3(x,.028f,z),new Vector3(.055f,.025f,.28f),trim);}
 }
}
}
