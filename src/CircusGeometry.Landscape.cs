/*
 * Builds the outdoor scenery around the circus maze. It places porcelain horses, dead trees and an
 * exit door, builds a closed ring of mountain cliffs with colliders, a smoothed dirt road, horror
 * scenes, and a roadside market and pine forest along the Approach route. Flush groups what is
 * held in batches by material and 56-unit ground tile, then emits combined meshes capped near
 * 48000 vertices. Placement relies on shared state: market circles registered through
 * ReserveMarket are tested by ClearMarketSpace, rng and Random draws make results depend on call
 * order, and counters such as MarketStalls and MountainSegments tally what was built.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace CircusLabyrinth { public sealed partial class CircusGeometry {
/// <summary>
/// Every offset is in horse-local space, with +x toward the head, rotated by yaw about the origin
/// p. The side loop mirrors eyes, ears, mouth, teeth, reins and ribs across z. The tooth%2 term
/// drops the tips of odd teeth by 0.025, so the five teeth alternate in length.
/// </summary>
void Horse(Vector3 p,float yaw)
{ Quaternion rot=Quaternion.Euler(0,yaw,0); Ellipsoid(p,new Vector3(1.8f,.85f,.7f),"horseporcelain",rot); Ellipsoid(p+rot*new Vector3(.7f,.65f,0),new Vector3(.5f,1.4f,.5f),"horseporcelain",rot); Ellipsoid(p+rot*new Vector3(.9f,1.15f,0),new Vector3(.9f,.48f,.45f),"horseporcelain",rot); for(int side=-1;side<=1;side+=2) { Ellipsoid(p+rot*new Vector3(.85f,1.27f,side*.217f),new Vector3(.28f,.27f,.06f),"black",rot); Ball(p+rot*new Vector3(.87f,1.27f,side*.253f),Vector3.one*.065f,"clownredlight"); Rod(p+rot*new Vector3(.64f,1.32f,side*.18f),p+rot*new Vector3(.6f,1.75f,side*.17f),.12f,"horseporcelain"); Ellipsoid(p+rot*new Vector3(1.13f,1.04f,side*.19f),new Vector3(.47f,.16f,.055f),"black",rot); for(int tooth=0;tooth<5;tooth++) Triangle(p+rot*new Vector3(.94f+tooth*.075f,1.1f,side*.224f),p+rot*new Vector3(.995f+tooth*.075f,1.1f,side*.224f),p+rot*new Vector3(.97f+tooth*.075f,1.005f-(tooth%2)*.025f,side*.226f),"bone"); Rod(p+rot*new Vector3(.83f,1.15f,side*.24f),p+rot*new Vector3(.72f,.8f,side*.25f),.045f,"black"); Rod(p+rot*new Vector3(1.12f,1.36f,side*.17f),p+rot*new Vector3(1.05f,.94f,side*.23f),.065f,"horsesaddle"); Rod(p+rot*new Vector3(.7f,1.45f,side*.24f),p+rot*new Vector3(.35f,.45f,side*.36f),.055f,"horsesaddle"); for(int rib=0;rib<5;rib++) Rod(p+rot*new Vector3(-.55f+rib*.21f,.12f,side*.325f),p+rot*new Vector3(-.48f+rib*.21f,-.21f,side*.29f),.045f,"bone"); }
// Seven horizontal black rods stacked 0.14 apart, from y 0.3 to 1.14, make the mane along the
// centre line.
for(int mane=0;mane<7;mane++) Rod(p+rot*new Vector3(.48f,.3f+mane*.14f,0),p+rot*new Vector3(.15f,.3f+mane*.14f,0),.15f,"black");
for(int front=-1;front<=1;front+=2) for(int side=-1;side<=1;side+=2) { Vector3 shoulder=p+rot*new Vector3(side*.65f,-.2f,front*.25f); Rod(shoulder,shoulder+rot*new Vector3(side*.3f,-.8f,0),.15f,"horseporcelain"); Ellipsoid(shoulder+rot*new Vector3(side*.3f,-.8f,0),new Vector3(.27f,.18f,.24f),"black",rot); }
// The tail rod leaves the rear at x -0.9 and slopes back and down.
Box("Saddle",p+Vector3.up*.45f,new Vector3(.6f,.16f,.85f),"horsesaddle",false,yaw); Rod(p+rot*new Vector3(-.9f,0,0),p+rot*new Vector3(-1.3f,-.65f,0),.18f,"black"); }
/// <summary>
/// Height is drawn between 7 and 15. Four branches leave the trunk at half height and reach 3 units
/// out at 75% height, each ending in a short twig. Because rng is shared, adding calls elsewhere
/// changes every later tree.
/// </summary>
void DeadTree(Vector3 p){float h=7+(float)rng.NextDouble()*8; Rod(p,p+new Vector3(.3f,h,0),.65f,"wood"); for(int i=0;i<4;i++){float a=(float)rng.NextDouble()*Mathf.PI*2; Vector3 top=p+new Vector3(Mathf.Cos(a)*3,h*.75f,Mathf.Sin(a)*3); Rod(p+Vector3.up*(h*.5f),top,.22f,"wood"); Rod(top,top+new Vector3(Mathf.Cos(a),2,Mathf.Sin(a)),.1f,"wood");}}
/// <summary>
/// The door box is centred 1.65 up, so its 3.3 height starts at ground level. The push bar sits at
/// z -0.2, just in front of the 0.25-thick slab.
/// </summary>
public void ExitDoor(Vector3 p,string title,float yaw=0)
{ Quaternion rot=Quaternion.Euler(0,yaw,0); Box("EmergencyDoor",p+Vector3.up*1.65f,new Vector3(2.1f,3.3f,.25f),"red",true,yaw); Rod(p+rot*new Vector3(-.65f,1.2f,-.2f),p+rot*new Vector3(.65f,1.2f,-.2f),.08f,"metal"); }
/// <summary>
/// Indices are row-major, with column = index % Width and row = index / Width, centred on the
/// origin. Example: Width 29, index 30 gives column 1 and row 1, so x = (1 - 14) * CellSize.
/// </summary>
public Vector3 Cell(MazeLayout maze,int index){return new Vector3((index%maze.Width-(maze.Width-1)*.5f)*CellSize,0,(index/maze.Width-(maze.Height-1)*.5f)*CellSize);}
/// <summary>
/// Only a 29 by 29 layout is accepted. Beyond that size check, only maze.Seed reaches the built
/// stack.
/// </summary>
public void BuildMaze(MazeLayout maze){if(maze.Width!=29||maze.Height!=29)throw new ArgumentException("Playable maze base must be 29 by 29 cells."); BuildStack(new MazeStack(maze.Seed,1));}
void Hedge(Vector3 p,Vector3 size,int index) { DetailedHedge(p,size,index); }
public void Flush()
{
    // Each material is split spatially first, so combined meshes stay local to a ground tile.
    foreach(KeyValuePair<Material,List<CombineInstance>> item in batches)
    {
        Dictionary<string,List<CombineInstance>> chunks=new Dictionary<string,List<CombineInstance>>();
        foreach(CombineInstance piece in item.Value)
        {
            // Transforming the local origin yields the piece's world position, which is its
            // translation.
            Vector3 center=piece.transform.MultiplyPoint(Vector3.zero);
            // Tiles are 56 units square, and Floor keeps negatives consistent. Example: x = -10
            // falls in tile -1 and x = 60 in tile 1, giving keys such as "-1:1".
            string key=Math.Floor(center.x/56)+":"+Math.Floor(center.z/56);
            List<CombineInstance> chunk;
            if(!chunks.TryGetValue(key,out chunk))chunks.Add(key,chunk=new List<CombineInstance>());
            chunk.Add(piece);
        }
        foreach(List<CombineInstance> chunk in chunks.Values)
        {
            List<CombineInstance> package=new List<CombineInstance>(); int vertices=0;
            foreach(CombineInstance piece in chunk)
            {
                // A package is emitted before it would pass 48000 vertices, but only when it
                // already holds something. A single oversized piece therefore still goes out on
                // its own. Example: pieces of 30000 then 20000 vertices emit the first alone.
                if(vertices+piece.mesh.vertexCount>48000&&package.Count>0){Emit(package,item.Key);package.Clear();vertices=0;}
                package.Add(piece); vertices+=piece.mesh.vertexCount;
            }
            // Emits the remainder of the tile.
            if(package.Count>0)Emit(package,item.Key);
        }
    }
    // Emptying batches keeps a later Flush from emitting the same pieces twice.
    batches.Clear();
}
void Emit(List<CombineInstance> pieces,Material material)
{
    GameObject host=Node(material.name+"_Batched");
    host.layer=8;
    // 32-bit indices let a lone piece above 65535 vertices still combine.
    Mesh combined=new Mesh{name=host.name,indexFormat=IndexFormat.UInt32};
    // Arguments merge submeshes into one, apply each piece's transform and skip lightmap data, so
    // vertices end up in world space under one material.
    combined.CombineMeshes(pieces.ToArray(),true,true,false);
    combined.RecalculateBounds();
    host.AddComponent<MeshFilter>().sharedMesh=combined;
    MeshRenderer renderer=host.AddComponent<MeshRenderer>();
    renderer.sharedMaterial=material;
    renderer.allowOcclusionWhenDynamic=false;
    // The night sky goes to layer 2 and neither casts nor receives shadows.
    if(material.name=="Circus_NightSky"){host.layer=2;renderer.shadowCastingMode=ShadowCastingMode.Off;renderer.receiveShadows=false;}
    // Sky and moon renderers are collected in Skies.
    if(material.name=="Circus_NightSky"||material.name=="Circus_moon") Skies.Add(renderer);
}
/// <summary>
/// Catmull-Rom interpolation through the controls. Clamping the neighbour indices repeats the end
/// points, so the curve starts and ends on them. Each span gives 8 samples for t from 0 to 7/8,
/// plus the last control, so n controls yield 8(n-1)+1 points. Example: 3 controls give 17. A
/// single control returns just itself.
/// </summary>
public static Vector3[] SmoothRoute(Vector3[] controls)
{
    List<Vector3> points=new List<Vector3>();
    for(int i=0;i<controls.Length-1;i++)
    {
        Vector3 a=controls[Math.Max(0,i-1)],b=controls[i],c=controls[i+1],d=controls[Math.Min(controls.Length-1,i+2)];
        for(int s=0;s<8;s++) { float t=s/8f,t2=t*t,t3=t2*t;
            // At t = 0 this reduces to b, so every control point lies on the route.
            points.Add((2f*b+(c-a)*t+(2f*a-5f*b+4f*c-d)*t2+(-a+3f*b-3f*c+d)*t3)*.5f);
        }
    }
    points.Add(controls[controls.Length-1]); return points.ToArray();
}
void RoadRibbon(Vector3[] points,float width)
{
    List<Vector3> vertices=new List<Vector3>(); List<Vector2> uvs=new List<Vector2>(); List<int> triangles=new List<int>();
    for(int i=0;i<points.Length;i++)
    {
        // The central difference of the neighbours gives the tangent, and crossing it with up
        // gives a horizontal sideways unit vector. Clamping reuses the end point at both ends.
        Vector3 side=Vector3.Cross((points[Math.Min(i+1,points.Length-1)]-points[Math.Max(0,i-1)]).normalized,Vector3.up).normalized;
        for(int edge=-1;edge<=1;edge+=2)
        {
            // Every vertex is flattened to y 0.018 so the road sits just above the ground. UVs are
            // world-planar at 0.45 per unit, so texture lines up across separate meshes.
            Vector3 p=points[i]+side*(edge*width*.5f); p.y=.018f;
            vertices.Add(p); uvs.Add(new Vector2(p.x*.45f,p.z*.45f));
        }
        // Each point adds a left and right vertex. root is the previous pair, and two triangles
        // join it to the current pair.
        if(i>0){int root=(i-1)*2; triangles.AddRange(new int[]{root,root+1,root+2,root+1,root+3,root+2});}
    }
    Mesh road=new Mesh{name="ContinuousDirtRoad",vertices=vertices.ToArray(),uv=uvs.ToArray(),triangles=triangles.ToArray()};
    road.RecalculateNormals(); road.RecalculateTangents();
    Shape(road,Vector3.zero,Vector3.one,"path",Quaternion.identity);
    // Each end gets a flat disc of 24 wedges with radius of half the width, rounding off the
    // ribbon's square ends.
    foreach(Vector3 end in new Vector3[]{points[0],points[points.Length-1]}) { Vector3 center=end; center.y=.018f;
        for(int wedge=0;wedge<24;wedge++) { float a0=wedge*Mathf.PI*2/24,a1=(wedge+1)*Mathf.PI*2/24;
            Vector3[] tri=new Vector3[]{center,center+new Vector3(Mathf.Cos(a1)*width*.5f,0,Mathf.Sin(a1)*width*.5f),center+new Vector3(Mathf.Cos(a0)*width*.5f,0,Mathf.Sin(a0)*width*.5f)};
            Mesh cap=new Mesh{name="RoundRoadEnd",vertices=tri,triangles=new int[]{0,1,2},uv=new Vector2[]{new Vector2(tri[0].x*.45f,tri[0].z*.45f),new Vector2(tri[1].x*.45f,tri[1].z*.45f),new Vector2(tri[2].x*.45f,tri[2].z*.45f)}};
            cap.RecalculateNormals(); cap.RecalculateTangents(); Shape(cap,Vector3.zero,Vector3.one,"path",Quaternion.identity);
    }}
}
/// <summary>
/// An ellipse centred at (-16, -94) with half-axes 180 in x and 240 in z. Angle 0 points to +z.
/// </summary>
public static Vector3 MountainFoot(float angle) { return new Vector3(-16f+Mathf.Sin(angle)*180f,0,-94f+Mathf.Cos(angle)*240f); }
/// <summary>
/// raw is 20 plus waves of amplitude 7 and 4. clear ramps from 0 to 1 as the foot's x distance from
/// Ship grows from 42 to 90, lowering peaks toward 6 near the ship. Example: a distance of 66 gives
/// clear 0.5 and height 6 + (raw - 6) * 0.5.
/// </summary>
public static float MountainPeak(float angle) { float clear=Mathf.Clamp01((Mathf.Abs(MountainFoot(angle).x-Ship.x)-42f)/48f); float raw=20f+7f*Mathf.Sin(angle*7+.8f)+4f*Mathf.Sin(angle*13); return 6f+(raw-6f)*clear; }
/// <summary>
/// True within 38 in x of the ship and no more than 20 past it in z.
/// </summary>
public static bool LandingAirspace(Vector3 p) { return Mathf.Abs(p.x-Ship.x)<38 && p.z<Ship.z+20; }
void MountainBoundary()
{
    int segments=128;
    Vector3[,] rings=new Vector3[segments+1,4];
    for(int s=0;s<=segments;s++) {
        // The modulo makes ring 128 equal ring 0, so the ring closes without a seam.
        float angle=(s%segments)*Mathf.PI*2/segments;
        float peak=MountainPeak(angle);
        // A closed impassable group from the terrain to high peaks. Four
        // rings form protruding rocky tiers, so this is not a smooth wall.
        rings[s,0]=MountainFoot(angle)+Vector3.down*.6f;
        // Ring 1 rises just outside the foot to 65% of the peak.
        rings[s,1]=new Vector3(-16f+Mathf.Sin(angle)*181f,peak*.65f,-94f+Mathf.Cos(angle)*241f);
        // Ring 2 carries the full peak, with a 9-lobed wobble of ±5 in radius.
        rings[s,2]=new Vector3(-16f+Mathf.Sin(angle)*(199+5*Mathf.Sin(angle*9)),peak,-94f+Mathf.Cos(angle)*(261+5*Mathf.Sin(angle*9)));
        // Ring 3 drops to -6 far outside, forming the back slope.
        rings[s,3]=new Vector3(-16f+Mathf.Sin(angle)*227f,-6,-94f+Mathf.Cos(angle)*290f);
    }
    for(int s=0;s<segments;s++)
    {
        List<Vector3> vertices=new List<Vector3>(); List<Vector2> uvs=new List<Vector2>(); List<int> triangles=new List<int>();
        // Three quads per segment join rings 0-1, 1-2 and 2-3. V follows height at 0.12 per unit.
        for(int tier=0;tier<3;tier++)
        {
            int root=vertices.Count;
            vertices.AddRange(new Vector3[]{rings[s,tier],rings[s+1,tier],rings[s+1,tier+1],rings[s,tier+1]});
            uvs.AddRange(new Vector2[]{new Vector2(0,rings[s,tier].y*.12f),new Vector2(1,rings[s+1,tier].y*.12f),new Vector2(1,rings[s+1,tier+1].y*.12f),new Vector2(0,rings[s,tier+1].y*.12f)});
            triangles.AddRange(new int[]{root,root+2,root+1,root,root+3,root+2});
        }
        Mesh cliff=new Mesh{name="MountainCliff_"+s,vertices=vertices.ToArray(),uv=uvs.ToArray(),triangles=triangles.ToArray()};
        cliff.RecalculateNormals(); cliff.RecalculateTangents();
        Shape(cliff,Vector3.zero,Vector3.one,"rock",Quaternion.identity);
        // The same cliff mesh serves as a MeshCollider on layer 8.
        GameObject collision=Node("MountainCollision_"+s); collision.layer=8; collision.AddComponent<MeshCollider>().sharedMesh=cliff;
        // arc is the chord length at the foot, so each barrier box spans its own segment.
        float mid=(s+.5f)*Mathf.PI*2/segments; Vector3 outward=new Vector3(Mathf.Sin(mid),0,Mathf.Cos(mid)); Vector3 foot=MountainFoot(mid); float arc=(rings[s+1,0]-rings[s,0]).magnitude;
        GameObject barrierNode=Node("BoundaryCliffBarrier"); barrierNode.layer=8;
        // Barriers are at least 6 high even where peaks are lowered near the ship.
        float barrierHeight=Mathf.Max(6,MountainPeak(mid)*.65f+.4f);
        // The box is centred half its height up, less 0.5.
        barrierNode.transform.localPosition=foot+outward*2.5f+Vector3.up*(barrierHeight*.5f-.5f);
        // The direction (240 sin, 180 cos) is the ellipse normal at mid. The box's 4-unit depth
        // therefore faces outward and its length follows the rim.
        barrierNode.transform.localRotation=Quaternion.Euler(0,Mathf.Atan2(240*Mathf.Sin(mid),180*Mathf.Cos(mid))*Mathf.Rad2Deg,0);
        barrierNode.AddComponent<BoxCollider>().size=new Vector3(arc+1.5f,barrierHeight,4);
        MountainSegments++;
    }
}
void HorrorVignettes()
{
    // Fourteen fixed anchors.
    Vector3[] anchors=new Vector3[]{new Vector3(-120,0,-212),new Vector3(-65,0,-211),new Vector3(-125,0,-155),new Vector3(-50,0,-150),new Vector3(-109,0,-104),new Vector3(-18,0,-119),new Vector3(21,0,-91),new Vector3(-56,0,-64),new Vector3(52,0,-55),new Vector3(-66,0,45),new Vector3(68,0,42),new Vector3(15,0,83),new Vector3(102,0,-14),new Vector3(-131,0,-65)};
    for(int scene=0;scene<anchors.Length;scene++)
    {
        Vector3 c=anchors[scene];
        // Anchors within 9 of the route or 21 of the ship are skipped. HorrorScenes counts only
        // built scenes, while the scene kind follows the array index.
        if(DistanceToApproach(c)<9f)continue;
        if((c-Ship).magnitude<21)continue;
        HorrorScenes++;
        if(scene%3==0)
        {
            // Buried alive: graves with crooked headstones, bone crosses and skulls.
            for(int grave=0;grave<6;grave++)
            {
                // Six graves in a 3 by 2 grid, 2.2 apart across and 3 apart in depth. Integer
                // division picks the row.
                Vector3 g=c+new Vector3((grave%3-1)*2.2f,0,grave/3*3);
                Box("GraveMound",g+new Vector3(0,.15f,1),new Vector3(1.4f,.3f,2.3f),"path",false, 8f*grave);
                Box("CrookedHeadstone",g+Vector3.up*.8f,new Vector3(.9f,1.6f,.3f),"rock",true,grave*7);
                Rod(g+new Vector3(0,.4f,-.2f),g+new Vector3(0,1.2f,-.2f),.07f,"bone");Rod(g+new Vector3(-.22f,.95f,-.2f),g+new Vector3(.22f,.95f,-.2f),.07f,"bone");
                // Even graves get a skull, so three skulls in all.
                if(grave%2==0)Skull(g+new Vector3(.2f,.35f,1.4f),.55f,35 *grave);
            }
        }
        else if(scene%3==1)
        {
            // Hanged: human forms hang from a gallows, watched by eyes above.
            for(int side=-1;side<=1;side+=2)Rod(c+Vector3.right*side*2.3f,c+new Vector3(side*2.3f,6,0),.28f,"wood");
            // The crossbeam at height 6 spans both posts.
            Rod(c+new Vector3(-2.5f,6,0),c+new Vector3(2.5f,6,0),.25f,"wood");
            // Three figures are each hung from the beam on a rope down to 3.7, with skull, cloth
            // torso, arms and legs, and staggered slightly in depth.
            for(int body=0;body<3;body++){Vector3 h=c+new Vector3(-1.5f+body*1.5f,0,.25f*body);Rod(h+Vector3.up*6,h+Vector3.up*3.7f,.035f,"wood");Skull(h+Vector3.up*3.35f,.8f,body*13);Ellipsoid(h+Vector3.up*2.5f,new Vector3(.7f,1.2f,.42f),"cloth",Quaternion.identity);for(int side=-1;side<=1;side+=2){Rod(h+new Vector3(side*.3f,2.9f,0),h+new Vector3(side*.5f,1.7f,0),.17f,"cloth");Rod(h+new Vector3(side*.2f,2,0),h+new Vector3(side*.25f,.8f,0),.22f,"cloth");}}
            Pumpkin(c+new Vector3(2,0,-2),.7f,scene);
            WallEyes(c+new Vector3(0,5.6f,-.25f),1.3f,0,false);
        }
        else
        {
            BrokenCart(c,23 *scene);
            // Five stakes 1.5 apart, alternately 4 and 5 behind the cart, each topped by a skull
            // and pennant.
            for(int hung=0;hung<5;hung++){Vector3 h=c+new Vector3(-3+hung*1.5f,0,4+(hung%2));Rod(h,h+Vector3.up*2.6f,.12f,"wood");Skull(h+Vector3.up*2.8f,.65f,scene*31);TornPennant(h+new Vector3(.3f,2.2f,0),.7f,1.3f,"cloth");}
        }
    }
}

/// <summary>
/// marketCenters and marketRadii are parallel lists, indexed together.
/// </summary>
void ReserveMarket(Vector3 position,float radius){marketCenters.Add(position);marketRadii.Add(radius);}
/// <summary>
/// Fails when circles overlap, counting a 0.7 gap. Example: radius 4.2 against a reserved 4.2 needs
/// centres at least 9.1 apart.
/// </summary>
bool ClearMarketSpace(Vector3 p,float radius)
{
    for(int i=0;i<marketCenters.Count;i++)
        if((p-marketCenters[i]).magnitude<radius+marketRadii[i]+.7f)return false;
    return true;
}

void ForestMarket()
{
    // Distances along the whole route: the first booth comes at 45 and then every 17, wagons at 68
    // and every 37, fence posts at 30 and every 3.5.
    float walked=0; float nextStop=45,nextWagon=68,nextFence=30;
    for(int chord=0;chord<Approach.Length-1;chord++)
    {
        Vector3 direction=(Approach[chord+1]-Approach[chord]); float length=direction.magnitude;
        Vector3 side=Vector3.Cross(direction.normalized,Vector3.up);
        // Steps are 1 unit per chord and restart at 0 on each chord. walked carries the chord
        // lengths forward.
        for(float along=0;along<length;along+=1)
        {
            float distance=walked+along;
            Vector3 roadPoint=Approach[chord]+direction.normalized*along;
            roadPoint.y=0;
            if(distance>=nextStop)
            {
                nextStop+=17;
                // Stalls alternate sides by count. A blocked side is tried once from the other
                // side before giving up.
                int sideSign=(MarketStalls%2==0)?1:-1;
                Vector3 plot=roadPoint+side*sideSign*9.5f;
                if(!ClearMarketSpace(plot,4.2f)){sideSign=-sideSign;plot=roadPoint+side*sideSign*9.5f;}
                if(DistanceToApproach(plot)>8f && (plot-MapBoard).magnitude>13 && ClearMarketSpace(plot,4.2f))
                {
                    // The yaw points from road to plot, and the pumpkin sits 3.6 back toward the
                    // road.
                    float yaw=Mathf.Atan2(side.x*sideSign,side.z*sideSign)*Mathf.Rad2Deg;
                    Booth(plot,yaw,MarketStalls);MarketStalls++;
                    Pumpkin(plot-side*sideSign*3.6f,.62f,MarketStalls+90);
                }
            }
            if(distance>=nextWagon)
            {
                nextWagon+=37;
                // Wagons start on the side opposite to stalls.
                int sideSign=(Caravans%2==0)?-1:1;
                Vector3 plot=roadPoint+side*sideSign*14;
                if(!ClearMarketSpace(plot,5.3f)){sideSign=-sideSign;plot=roadPoint+side*sideSign*14;}
                if(DistanceToApproach(plot)>11f && (plot-MapBoard).magnitude>14 && ClearMarketSpace(plot,5.3f)) Caravan(plot,Mathf.Atan2(side.x*sideSign,side.z*sideSign)*Mathf.Rad2Deg,Caravans);
            }
            if(distance>=nextFence)
            {
                nextFence+=3.5f;
                for(int sideSign=-1;sideSign<=1;sideSign+=2)
                {
                    Vector3 post=roadPoint+side*sideSign*5.7f;
                    if((post-MapBoard).magnitude<8||DistanceToApproach(post)<4.9f)continue;
                    Box("ApproachFencePost",post+Vector3.up*.675f,new Vector3(.18f,1.35f,.18f),"wood",true,0);
                    // Every fifth post by index gets no rails after it. Example: distance 35 gives
                    // 35 / 3.5 = 10, which is divisible by 5, so no rails follow.
                    if((int)(distance/3.5f)%5!=0)
                    {
                        Vector3 nextPost=post+direction.normalized*3.25f;
                        // Nine samples along the 3.25 rail span must all stay at least 4.9 from
                        // the route, or the rails are dropped.
                        bool clear=true;for(int step=0;step<=8;step++)if(DistanceToApproach(Vector3.Lerp(post,nextPost,step/8f))<4.9f)clear=false;
                        if(!clear)continue;
                        // Two rails at 0.45 and 1.0 up, turned to the chord's heading.
                        for(int rail=0;rail<2;rail++)Box("ApproachFenceRail",(post+nextPost)*.5f+Vector3.up*(.45f+rail*.55f),new Vector3(.12f,.12f,3.25f),"wood",true,Mathf.Atan2(direction.x,direction.z)*Mathf.Rad2Deg);
                    }
                }
            }
        }
        walked+=length;
    }
    // Additional scattered wagons add density without blocking the main path.
    Caravan(new Vector3(-91,0,37),78,4); Caravan(new Vector3(88,0,22),-76,5); Caravan(new Vector3(-121,0,-133),35,6);
    Vector3[] extraStalls=new Vector3[]{new Vector3(-76,0,-39),new Vector3(76,0,-26),new Vector3(-37,0,78),new Vector3(40,0,82)};
    foreach(Vector3 spot in extraStalls){Booth(spot,spot.x<0?-60:60,MarketStalls++);}
    // Up to 360 tries, stopping once Pines reaches 105.
    for(int attempt=0;attempt<360;attempt++)
    {
        Vector3 candidate=new Vector3(Random(-181,151),0,Random(-319,131));
        // The divisors are 176² and 235², an ellipse just inside the mountain foot. Candidates
        // past 0.9 of its scaled value are rejected.
        if(((candidate.x+16)*(candidate.x+16))/30976f+((candidate.z+94)*(candidate.z+94))/55225f>.9f)continue;
        if(DistanceToApproach(candidate)<18||(candidate-Ship).magnitude<35)continue;
        if(LandingAirspace(candidate))continue;
        // Keeps the central rectangle, |x| < 86 and z between -68 and 94, free of pines.
        if(Mathf.Abs(candidate.x)<86 && candidate.z>-68 && candidate.z<94)continue;
        float radius=Random(9f,17f);
        // Spacing tests only a quarter of the pine radius, so crowns may overlap market circles.
        if(!ClearMarketSpace(candidate,radius*.25f))continue;
        Pine(candidate,radius,attempt);
        if(Pines>=105)break;
    }
}
} }
