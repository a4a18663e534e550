/*
 * Builds the fairground exterior as batched geometry. Shape helpers record mesh instances per
 * material into the batches dictionary. Pieces marked solid also get their own collider GameObject
 * under Root. The constructor fills a palette of named materials, or copies one from another
 * instance, and every helper looks its material up by name there. BuildExterior lays down the
 * ground, paths, fence, rides, lamps, trees and decor, then fills OutsideNodes from a grid. Ride
 * parts meant to move are built inside Group calls tagged with a CircusMotionKind.
 */
using System;
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace CircusLabyrinth
{
    public sealed partial class CircusGeometry
    {
        public readonly List<CircusPatrol> MummyRoutes = new();
        public readonly List<CircusSlideGeometry> Slides = new();
        public readonly List<CircusClownRoute> ClownRoutes = new();
        public readonly List<Light> Lamps = new();
        /// <summary>
        /// World-space lamp positions, kept in step with Lamps and LampLumens: StreetLamp adds to
        /// all three together, so equal indices describe the same light.
        /// </summary>
        public readonly List<Vector3> LampPositions = new();
        /// <summary>
        /// Grid points at height 1 that BuildExterior adds last; they skip the areas around the
        /// tent, carousel and wheel.
        /// </summary>
        public readonly List<Vector3> OutsideNodes = new();
        public readonly List<Vector3> MazeCells = new();
        public readonly List<Material> Materials = new();
        /// <summary>
        /// Maps a short material name to its Material. Shape indexes it directly, so an unknown
        /// name throws KeyNotFoundException, and Mat's Add throws if the same name is registered
        /// twice.
        /// </summary>
        private readonly Dictionary<string, Material> palette = new();
        /// <summary>
        /// Per-material lists of CombineInstance entries, the input form of Mesh.CombineMeshes;
        /// each visual shape becomes one entry here rather than its own renderer.
        /// </summary>
        private readonly Dictionary<Material, List<CombineInstance>> batches = new();
        /// <summary>
        /// The fixed seed gives the same draw sequence on every construction, so the dead-tree
        /// scatter repeats as long as the calls that draw from rng keep their order.
        /// </summary>
        private readonly System.Random rng = new(625);
        private readonly List<Vector3> marketCenters = new();
        private readonly List<float> marketRadii = new();
        public readonly List<CircusMovingPart> MovingParts = new();
        /// <summary>
        /// Always receives 550 per lamp, whatever intensity the Light itself was given.
        /// </summary>
        public readonly List<float> LampLumens = new();
        public readonly List<CircusHazardGeometry> Hazards = new();
        public readonly List<MeshRenderer> Skies = new();
        public readonly List<Vector3> FloorCenters = new();
        public readonly List<Vector3> ConnectorLampBases = new();

        /// <summary>
        /// With paletteOwner set, the palette entries are shared and the constructor returns early.
        /// That instance's Materials list stays empty and InitializeNightMaterial is not run for
        /// it.
        /// </summary>
        public CircusGeometry(Transform parent, bool highDefinition, CircusGeometry paletteOwner = null)
        {
            Root = parent; hdrp = highDefinition;
            // The template meshes are created only while cubeMesh is null, so later instances
            // reuse them.
            if (cubeMesh == null) { cubeMesh = Primitive(PrimitiveType.Cube); sphereMesh = FoliageSphere(); cylinderMesh = Primitive(PrimitiveType.Cylinder); }
            if (paletteOwner != null)
            {
                foreach (var pair in paletteOwner.palette) palette.Add(pair.Key, pair.Value);
                return;
            }
            // Materials flagged texture: true are passed to ConfigureSurface after their base
            // colour is set.
            Mat("cream", new Color(.80f,.75f,.58f), texture: true);
            Mat("white", new Color(.72f,.74f,.68f));
            Mat("red", new Color(.50f,.045f,.04f), texture: true);
            Mat("blood", new Color(.17f,.008f,.012f));
            Mat("black", new Color(.018f,.022f,.023f));
            Mat("metal", new Color(.13f,.15f,.145f));
            Mat("rust", new Color(.26f,.13f,.065f));
            Mat("ground", new Color(.42f,.46f,.28f), texture: true);
            Mat("path", new Color(.60f,.47f,.30f), texture: true);
            Mat("rock", new Color(.12f,.14f,.15f), texture: true);
            Mat("boulder", new Color(.58f,.6f,.56f), texture: true);
            Mat("hedge", new Color(.78f,.91f,.69f), texture: true);
            Mat("leaf", new Color(.94f,1f,.78f), texture: true);
            Mat("wood", new Color(.38f,.25f,.13f), texture: true);
            Mat("trap", new Color(.55f,.20f,.065f), texture: true);
            Mat("pine", new Color(.17f,.28f,.16f), texture: true);
            Mat("bandage", new Color(.62f,.56f,.42f), texture: true);
            Mat("rags", new Color(.17f,.21f,.18f), texture: true);
            Mat("purple", new Color(.19f,.065f,.23f), texture: true);
            Mat("gold", new Color(.46f,.31f,.075f));
            // The third argument scales the emissive colour; for bulb, (1,.53,.14)*3 gives
            // (3,1.59,.42).
            Mat("bulb", new Color(1f,.53f,.14f), 3f);
            Mat("eye", new Color(1f,.36f,.025f), 4f);
            Mat("exit", new Color(.85f,.035f,.02f), 2f);
            Mat("grass", new Color(.19f,.29f,.10f));
            Mat("drygrass", new Color(.34f,.32f,.14f));
            Mat("orange", new Color(.8f,.24f,.035f), texture: true);
            Mat("pumpkinlight",new Color(1f,.32f,.035f),5f);
            Mat("bone",new Color(.68f,.64f,.43f));
            Mat("cloth",new Color(.16f,.24f,.25f), texture: true);
            Mat("checker",Color.white, texture: true);
            Mat("canvas",new Color(.68f,.58f,.39f), texture: true);
            Mat("teal",new Color(.12f,.60f,.46f),1.3f);
            Mat("iris",new Color(.72f,.46f,.08f),2f);
            Mat("clownredlight",new Color(1f,.006f,.012f),16f);
            Mat("horseporcelain",new Color(.66f,.72f,.65f), texture: true);
            Mat("horsesaddle",new Color(.19f,.012f,.018f), texture: true);
            Mat("moon", new Color(.43f,.56f,.64f), 0.8f, texture: true);
            InitializeNightMaterial();
        }

        /// <summary>
        /// Creates a temporary primitive only to take its built-in mesh, then removes the object.
        /// Destroy is used in play mode, and DestroyImmediate in the editor, where Destroy is not
        /// allowed.
        /// </summary>
        private static Mesh Primitive(PrimitiveType type)
        {
            GameObject o = GameObject.CreatePrimitive(type);
            Mesh m = o.GetComponent<MeshFilter>().sharedMesh;
            if (Application.isPlaying) UnityEngine.Object.Destroy(o); else UnityEngine.Object.DestroyImmediate(o);
            return m;
        }
        /// <summary>
        /// Falls back to the internal error shader when neither pipeline's lit shader is found. It
        /// writes both the HDRP and the Standard property names, each guarded by HasProperty, so
        /// one method serves both pipelines. Only metal and rust get a metallic value, 0.45.
        /// </summary>
        private Material Mat(string name,Color color,float emission=0,bool texture=false)
        {
            Shader s=Shader.Find(hdrp?"HDRP/Lit":"Standard");
            if(s==null)s=Shader.Find("Hidden/InternalErrorShader");
            Material m=new Material(s){name="Circus_"+name};
            if(m.HasProperty("_BaseColor"))m.SetColor("_BaseColor",color);
            if(m.HasProperty("_Color"))m.SetColor("_Color",color);
            // Keep the surfaces matte so dark colours do not catch the flashlight
            // as glowing reflections.
            if(m.HasProperty("_Smoothness"))m.SetFloat("_Smoothness",0.12f);
            if(m.HasProperty("_Glossiness"))m.SetFloat("_Glossiness",0.12f);
            if(m.HasProperty("_Metallic"))m.SetFloat("_Metallic",name=="metal"||name=="rust"?.45f:0);
            if(emission>0)
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor(hdrp?"_EmissiveColor":"_EmissionColor",color*emission);
                if(m.HasProperty("_EmissiveColorLDR"))m.SetColor("_EmissiveColorLDR",color);
                if(m.HasProperty("_EmissiveIntensity"))m.SetFloat("_EmissiveIntensity",emission);
            }
            if(texture) ConfigureSurface(m,name);
            palette.Add(name,m);Materials.Add(m);
            return m;
        }
        /// <summary>
        /// worldPositionStays is false, so the localPosition values set afterwards are relative to
        /// Root.
        /// </summary>
        private GameObject Node(string name)
        {
            var o=new GameObject(name);o.transform.SetParent(Root,false);return o;
        }
        /// <summary>
        /// Nothing is drawn here; the mesh and its transform are only queued under the resolved
        /// material.
        /// </summary>
        private void Shape(Mesh mesh,Vector3 p,Vector3 scale,string material,Quaternion rotation)
        {
            var resolved = palette[material];
            if(!batches.TryGetValue(resolved,out var list))batches.Add(resolved,list=new List<CombineInstance>());
            list.Add(new CombineInstance{mesh=mesh,transform=Matrix4x4.TRS(p,rotation,scale)});
        }
        /// <summary>
        /// The visual mesh from SurfaceBox is already built at the given size, so it is queued with
        /// unit scale. A solid box also gets a layer-8 node whose BoxCollider matches the full size
        /// and the same yaw.
        /// </summary>
        public void Box(string name,Vector3 p,Vector3 size,string material,bool solid=true,float yaw=0)
        {
            var q=Quaternion.Euler(0,yaw,0);
            Shape(SurfaceBox(size,material),p,Vector3.one,material,q);
            if(solid)
            {
                var o=Node(name);o.layer=8;o.transform.localPosition=p;o.transform.localRotation=q;
                o.AddComponent<BoxCollider>().size=size;
            }
        }
        private void Ball(Vector3 p,Vector3 size,string material)
        {
            Shape(sphereMesh,p,size,material,Quaternion.identity);
        }
        private void Rod(Vector3 a,Vector3 b,float diameter,string material)
        {
            // Unity's built-in cylinder is 2 units tall, so the Y scale is half the length. From
            // (0,0,0) to (0,4.6,0), the scale is 2.3 and the centre sits at 2.3, and the
            // cylinder's up axis is turned onto a-to-b.
            Vector3 d=b-a;Vector3 mid=(a+b)*.5f;
            Shape(cylinderMesh,mid,new Vector3(diameter,d.magnitude*.5f,diameter),material,
                Quaternion.FromToRotation(Vector3.up,d));
        }
        private void Disk(Vector3 p,float radius,float height,string material,bool solid=false)
        {
            // The cylinder is 1 unit wide and 2 tall, hence radius*2 and height*.5. A solid disk
            // adds a square Box of side radius*1.4, which also queues a visible box in the same
            // material.
            Shape(cylinderMesh,p,new Vector3(radius*2,height*.5f,radius*2),material,Quaternion.identity);
            if(solid) Box("Platform",p,new Vector3(radius*1.4f,height,radius*1.4f),material,true);
        }
        private void Cone(Vector3 p,float radius,float height,int segments,bool striped)
        {
            // Each segment is one triangle from rim point a up to the apex and back to rim point
            // b. Its vertices are already placed at p, so Shape receives a zero position.
            // MakeDoubleSided keeps the panel visible from inside the cone.
            for(int i=0;i<segments;i++)
            {
                float a=i*Mathf.PI*2/segments,b=(i+1)*Mathf.PI*2/segments;
                var m=new Mesh{name="TentPanel",
                    vertices=new[]{p+new Vector3(Mathf.Cos(a)*radius,0,Mathf.Sin(a)*radius),
                    p+new Vector3(0,height,0),p+new Vector3(Mathf.Cos(b)*radius,0,Mathf.Sin(b)*radius)},
                    uv=new[]{Vector2.zero,Vector2.up,Vector2.one},triangles=new[]{0,1,2}};
                MakeDoubleSided(m);
                Shape(m,Vector3.zero,Vector3.one,striped?(i%2==0?"red":"cream"):"red",Quaternion.identity);
            }
        }
        private void Ring(Vector3 center,float radius,int segments,float thickness,string material)
        {
            // The ring lies in the XY plane, so it stands upright and faces along Z, and is drawn
            // as one straight rod per chord.
            for(int i=0;i<segments;i++)
            {
                float a=i*Mathf.PI*2/segments,b=(i+1)*Mathf.PI*2/segments;
                Rod(center+new Vector3(Mathf.Cos(a)*radius,Mathf.Sin(a)*radius,0),
                    center+new Vector3(Mathf.Cos(b)*radius,Mathf.Sin(b)*radius,0),thickness,material);
            }
        }
        public void StreetLamp(Vector3 position,int index,bool fullLight=true)
        {
            Rod(position,position+Vector3.up*4.6f,.13f,"metal");
            Disk(position+Vector3.up*.15f,.25f,.3f,"metal");
            Box("Lantern",position+Vector3.up*4.55f,new Vector3(.46f,.65f,.46f),"bulb",false);
            Box("LanternTop",position+Vector3.up*4.95f,new Vector3(.65f,.15f,.65f),"black",false);
            for(int i=0;i<4;i++)
            {
                // The four corner posts sit at 45°, 135° and so on, 0.41 m out (0.29 m on each axis),
                // so they frame the 0.46 m lantern box at its corners.
                float a=i*Mathf.PI/2+Mathf.PI/4;Vector3 off=new Vector3(Mathf.Cos(a)*.41f,0,Mathf.Sin(a)*.41f);
                Rod(position+off+Vector3.up*4.2f,position+off+Vector3.up*4.9f,.04f,"black");
            }
            // With fullLight false, only the lamp geometry is queued and no Light or list entry is
            // made.
            if(fullLight)
            {
                var o=Node("FlickeringStreetlamp_"+index);o.transform.localPosition=position+Vector3.up*4.5f;
                Light l=o.AddComponent<Light>();l.type=LightType.Point;l.color=new Color(1f,.62f,.22f);
                // HDRP uses physical light units and gets 550, while the built-in pipeline gets
                // 0.9.
                l.range=21f; l.intensity=hdrp?550:0.9f;
                l.shadows=LightShadows.None; Lamps.Add(l);LampLumens.Add(550);
                LampPositions.Add(o.transform.position);
            }
        }
        private void Garland(Vector3 a,Vector3 b,int count)
        {
            // Balls are hung at t=1/count up to 1, so none sits at the starting point a. The sag
            // sin(t·π)·1.5 peaks at mid-span: with count 22, i=11 gives t=.5 and a 1.5 m drop.
            // Every fourth ball is red.
            Vector3 previous=a;
            for(int i=1;i<=count;i++)
            {
                float t=(float)i/count;
                Vector3 p=Vector3.Lerp(a,b,t)-Vector3.up*Mathf.Sin(t*Mathf.PI)*1.5f;
                Rod(previous,p,.045f,"black");
                Ball(p,new Vector3(.19f,.25f,.19f),i%4==0?"red":"bulb");
                previous=p;
            }
        }
        public void BuildExterior()
        {
            // The order matters at the end: the ground, roads and rides come before the
            // OutsideNodes grid, which only needs the Main, Carousel and Wheel positions.
            TiledFloor("IslandPlateau",new Vector3(-16f,-1.5f,-94f),new Vector3(404f,3f,506f),"ground");
            MountainBoundary();NightSky(false);
            RoadRibbon(Approach,7.5f);
            Path(new Vector3(0,.03f,-59f),Main+new Vector3(0,.03f,-4f),8);
            Path(Main+new Vector3(0,.03f,-7f),Carousel+new Vector3(0,.03f,-15f),5f);
            Path(Main+new Vector3(0,.03f,-7f),WheelDoor+new Vector3(0,.03f,-3f),5f);
            Path(Carousel+new Vector3(0,.03f,-15f),WheelDoor+new Vector3(0,.03f,-3f),5f);
            // Places 180 posts on an ellipse with x radius 70 and z radius 64, centred at z=10.
            // Example: i=90 gives a=π and pos (0,0,-54), which the gap test skips. Posts with
            // i%19==0 and rails with i%29==0 are blood-coloured, so i=0 gets both.
            for(int i=0;i<180;i++)
            {
                float a=i*Mathf.PI*2/180;Vector3 pos=new Vector3(Mathf.Sin(a)*70,0,10+Mathf.Cos(a)*64);
                // Keep the south access to the private Circus gate.
                if(pos.z<-50&&Mathf.Abs(pos.x)<7)continue;
                float yaw=a*Mathf.Rad2Deg;
                Box("WhiteFence",pos+Vector3.up*1.15f,new Vector3(.48f,2.3f,.16f),i%19==0?"blood":"white",true,yaw);
                for(int j=0;j<2;j++)Box("FenceRail",pos+Vector3.up*(.65f+j*.85f),
                    new Vector3(2.8f,.15f,.14f),i%29==0?"blood":"white",false,yaw);
            }
            Tent();FerrisWheel();MerryGoRound();
            Rod(new Vector3(-7f,0,-53),new Vector3(-7f,7,-53),.25f,"metal");
            Rod(new Vector3(7f,0,-53),new Vector3(7f,7,-53),.25f,"metal");
            Box("CircusGateSign",new Vector3(0,6.5f,-53),new Vector3(15,1.6f,.35f),"red",false);
            for(int s=-1;s<=1;s+=2)
            {
                Skull(new Vector3(s*5.4f,6.5f,-53.25f),.8f,0);
            }
            for(int i=0;i<14;i++)TornPennant(new Vector3(-6.5f+i,5.75f,-53.30f),.65f,1.1f,i%2==0?"red":"canvas");
            Garland(new Vector3(-7f,7,-53),new Vector3(7f,7,-53),22);
            // A lamp is placed at the first Approach point at least 16 m from the previous lamp
            // site, starting from Ship. The cross product offsets it 5.4 m sideways, on
            // alternating sides by counter parity. Counting from 100 keeps these indices clear of
            // lamps 6 and 7.
            Vector3 lampFrom=Ship;int counter=100;
            for(int i=0;i<Approach.Length-1;i++)if((Approach[i]-lampFrom).magnitude>=16f){Vector3 side=Vector3.Cross((Approach[i+1]-Approach[i]).normalized,Vector3.up)*5.4f;
                StreetLamp(Approach[i]+side*(counter%2==0?1:-1),counter++,true);lampFrom=Approach[i];}
            StreetLamp(Carousel+new Vector3(10,0,-11),6,true);StreetLamp(Wheel+new Vector3(-10,0,-10),7,true);
            Garland(Carousel+new Vector3(0,9,0),new Vector3(0,12,-15),34);
            Garland(new Vector3(0,12,-15),Wheel+new Vector3(-6,10,0),38);
            // Makes 70 tries in x -155..135 and z -275..100. A point is dropped inside the
            // fairground rectangle, within 11 m of the road, within 32 m of the ship, or in
            // landing airspace, so fewer than 70 trees result.
            for(int i=0;i<70;i++)
            {
                Vector3 p=new Vector3(-155+(float)rng.NextDouble()*290,0,-275+(float)rng.NextDouble()*375);
                if(Mathf.Abs(p.x)<76 && p.z>-62 && p.z<80)continue;
                if(DistanceToApproach(p)<11)continue;
                if((p-Ship).magnitude<32 || LandingAirspace(p))continue;
                DeadTree(p);
            }
            BuildFairgroundDetails();
            HorrorVignettes();
            ForestMarket();
            WanderingMummies();WanderingExteriorClowns();
            // The outer loop runs along Z (-245 to 80) and the inner one along X (-115 to 110).
            // Nodes near the tent, carousel or wheel are left out.
            for(int z=-245;z<=80;z+=17)for(int x=-115;x<=110;x+=20)
            {
                Vector3 p=new Vector3(x,1,z);if((p-Main).magnitude<26||(p-Carousel).magnitude<13||(p-Wheel).magnitude<13)continue;
                OutsideNodes.Add(p);
            }
            DoorCabin(WheelDoor,0);
            VisitorMap();
        }
        private void Path(Vector3 a,Vector3 b,float width)
        {
            RoadRibbon(new[]{a,b},width);
        }
        private void Tent()
        {
            DetailedTent();
        }
        private void FerrisWheel()
        {
            // Each side has two rusted legs, at x ±9 and z ±4 on the ground, meeting the axle 18 m
            // up at z ±2.
            Vector3 axle=Wheel+Vector3.up*18;
            for(int z=-1;z<=1;z+=2)
            {
                Vector3 zOff=Vector3.forward*z*2;
                Rod(Wheel+new Vector3(-9,0,z*4),axle+zOff,.8f,"rust");
                Rod(Wheel+new Vector3(9,0,z*4),axle+zOff,.8f,"rust");
            }
            Rod(axle+Vector3.back*3,axle+Vector3.forward*3,1,"metal");
            // Only the wheel rotates; the supports and axle stay in place.
            Group("FerrisRotatingWheel",axle,0,r=>{
                for(int rim=-1;rim<=1;rim+=2)
                {
                    Vector3 z=Vector3.forward*rim*2;
                    r.Ring(z,16,64,.32f,"rust");
                    // There are 48 bulbs on each rim, and every seventh one is teal; 12 spokes run
                    // from the hub to radius 16.
                    for(int b=0;b<48;b++)
                    {float a=b*Mathf.PI*2/48;
                    r.Ball(z+new Vector3(Mathf.Cos(a)*16,Mathf.Sin(a)*16,0),Vector3.one*.20f,
                        b%7==0?"teal":"bulb");}
                    for(int s=0;s<12;s++){float a=s*Mathf.PI*2/12;
                        r.Rod(z,z+new Vector3(Mathf.Cos(a)*16,Mathf.Sin(a)*16,0),.18f,"metal");
                    }
                }
                for(int i=0;i<12;i++)
                {
                    // The loop index is copied because a for variable is shared across iterations,
                    // and the lambda could otherwise see a later value. Every third gondola (0, 3,
                    // 6, 9) gets a skull.
                    int capturedIndex=i;float a=i*Mathf.PI*2/12;Vector3 p=new Vector3(Mathf.Cos(a)*16,Mathf.Sin(a)*16,0);
                    r.Rod(p+Vector3.back*2,p+Vector3.forward*2,.2f,"metal");
                    r.Group("UprightGondola_"+i,p,0,g=>{
                        g.Box("Gondola",Vector3.down*1.1f,new Vector3(2.8f,1.5f,3.2f),capturedIndex%2==0?"red":"cream",false);
                        g.Box("GondolaRoof",Vector3.up*.5f,new Vector3(3.1f,.2f,3.4f),"black",false);
                        for(int side=-1;side<=1;side+=2)g.Rod(new Vector3(side*1.2f,-1,-1.3f),new Vector3(side*1.2f,.5f,-1.3f),.08f,"metal");
                        g.Rod(new Vector3(-1.2f,-.15f,-1.3f),new Vector3(1.2f,-.15f,-1.3f),.1f,"rust");
                        if(capturedIndex%3==0)g.Skull(new Vector3(0,-.05f,-1.65f),.8f,0);
                    },CircusMotionKind.Gondola,i);
                }
            },CircusMotionKind.Wheel);
        }
        private void MerryGoRound()
        {
            // The visual disk is not solid. Walking is handled by a separate MeshCollider on the
            // cylinder mesh, scaled 27 × .325 × 27: diameter 27 for radius 13.5, and height 2 ×
            // .325 = .65 to match.
            Disk(Carousel+Vector3.up*.325f,13.5f,.65f,"wood",false);
            var deck=Node("CarouselWalkableDeck");deck.layer=8;deck.transform.localPosition=Carousel+Vector3.up*.325f;
            deck.transform.localScale=new Vector3(27f,.325f,27f);
            deck.AddComponent<MeshCollider>().sharedMesh=cylinderMesh;
            // Step i is .16·(i+1) tall and centred at half that height, so each one rests on the
            // ground. The steps rise from .16 to .64 as they move 0.8 m closer to the ride.
            for(int i=0;i<4;i++)Box("CarouselStep",Carousel+new Vector3(0,.08f*(i+1),-13.7f+i*.8f),
                new Vector3(5,.16f*(i+1),1.1f),"wood",true);
            Cone(Carousel+Vector3.up*9.6f,14,4.7f,48,true);
            for(int i=0;i<48;i++)
            {
                float a=i*Mathf.PI*2/48;Vector3 p=Carousel+new Vector3(Mathf.Cos(a)*13.3f,9.5f,Mathf.Sin(a)*13.3f);
                // The yaw 90−a° turns the box's X axis to (sin a, 0, −cos a), which is
                // perpendicular to the radius, so each panel runs along the canopy edge.
                Box("CarouselCarvedFascia",p+Vector3.down*.5f,new Vector3(1.85f,1.1f,.3f),i%2==0?"wood":"red",false,90-a*Mathf.Rad2Deg);
                // Two gold rods per segment, the second lowered by 1.05, form a double
                // trim band around the canopy.
                float b=(i+1)*Mathf.PI*2/48;for(int d=0;d<2;d++)Rod(p-Vector3.up*(d*1.05f),Carousel+new Vector3(Mathf.Cos(b)*13.3f,9.5f-d*1.05f,Mathf.Sin(b)*13.3f),.12f,"gold");
                Ball(p,Vector3.one*.27f,"bulb");
                if(i%6==0)Skull(p+Vector3.up*.45f,.9f,90-a*Mathf.Rad2Deg);
                TornPennant(p,.65f,1.1f,i%2==0?"red":"canvas");
                // This holds for 12 of the 48 segments. Each gets a gold pole down to the deck at
                // radius 12.5 and a wooden brace up to the centre at 8.8 m.
                if(i%4==2)
                {
                    Rod(Carousel+new Vector3(Mathf.Cos(a)*12.5f,.65f,Mathf.Sin(a)*12.5f),p,.22f,"gold");
                    Rod(Carousel+Vector3.up*8.8f,p,.18f,"wood");
                }
            }
            for(int i=0;i<32;i++){float a=i*Mathf.PI*2/32;
                // Sin and Cos are swapped here compared with the outer loops, so the matching yaw
                // a° keeps each drum panel tangent.
                Vector3 p=Carousel+new Vector3(Mathf.Sin(a)*4.5f,4.7f,Mathf.Cos(a)*4.5f);
                Box("CarouselDrum",p,new Vector3(1.02f,8.1f,.4f),
                    i%4<2?"red":"wood",true,a*Mathf.Rad2Deg);
               }
            DoorSocket("CarouselEmergency",CarouselDoor,0,false);
            Group("CarouselRotatingHorses",Carousel,0,
                ride=>{
                int horseCount=14;
                for(int i=0;i<horseCount;i++)
                {
                    // Capture this iteration's horse ordinal for the nested lambdas.
                    int capturedIndex=i;
                    float a=i*Mathf.PI*2/horseCount;
                    Vector3 p=new Vector3(Mathf.Cos(a)*9.6f,.65f,Mathf.Sin(a)*9.6f);
                    // The station yaw turns each pole's local (.85,0,0) offset tangentially around
                    // the ride.
                    ride.Group("CarouselHorseStation_"+i,p,90-a*Mathf.Rad2Deg,station=>{
                    station.Group("CarouselAlignedPole",new Vector3(.85f,0,0),0,g=>
                        g.Rod(Vector3.zero,Vector3.up*8.7f,.14f,"gold"));
                    // Heights alternate between 1.6 for even horses and 2.05 for odd ones.
                    station.Group("BobbingHorse_"+capturedIndex,Vector3.up*(1.6f+capturedIndex%2*.45f),0,h=>{
                        h.Horse(Vector3.zero,0);h.SeatedClown(capturedIndex);
                    },CircusMotionKind.Horse,capturedIndex);
                    });
                }
            },CircusMotionKind.Carousel);
        }
    }
}
