/*
 * Builds the fairground dressing of the circus scene from primitive helpers (Shape, Ellipsoid,
 * Ball, Rod, Box, Triangle, Disk, Cone, LocalGlow, Group) and from composite props that call one
 * another: Booth uses Skull, Pumpkin and WallEyes, and Corpse uses Skull. BuildFairgroundDetails
 * places booths, wayside props, ruined walls, a pumpkin ring, grass and boulders around the
 * ApproachControls and Approach polylines. Random placements are skipped near Ship, Main,
 * Carousel, Wheel, MapBoard and the approach path. DetailedTent builds the round tent behind Main
 * and a clown face across its front. Props bump counters such as GrassClumps, Pumpkins, Corpses,
 * Booths and EyePairs as they are built.
 */
using System;
using UnityEngine;

namespace CircusLabyrinth
{
public sealed partial class CircusGeometry
{
    void GrassTuft(Vector3 p, float scale)
    {
        // The blade mesh is built on the first call, cached in the blade field and reused by every
        // later tuft. Its base is 0.18 wide at y=0 and its tip at (.02,.95,.14) leans toward +z,
        // so random yaw varies the bend direction.
        if (blade == null)
        {
            blade = new Mesh { name = "BentGrassBlade" };
            blade.vertices = new[] { new Vector3(-.09f,0,0), new Vector3(.09f,0,0), new Vector3(.075f,.40f,.02f), new Vector3(.02f,.95f,.14f), new Vector3(-.05f,.40f,.02f) };
            blade.triangles = new[] { 0,1,2, 0,2,4, 4,2,3 };
            blade.uv = new[] { Vector2.zero, Vector2.right, new Vector2(1,.5f), Vector2.up, new Vector2(0,.5f) };
            MakeDoubleSided(blade);
        }
        GrassClumps++;
        // Seven blades are spread within ±0.23 of p. Blades i=0 and i=4 (two of seven) use
        // "drygrass". Width is 0.7–1.5×scale, height 0.5–1.2×scale, yaw is random and tilt about z
        // is up to ±14°.
        for (int i = 0; i < 7; i++)
            Shape(blade, p + new Vector3(Random(-.23f,.23f),0,Random(-.23f,.23f)), new Vector3(scale*Random(.7f,1.5f),scale*Random(.5f,1.2f),scale), i%4==0 ? "drygrass" : "grass", Quaternion.Euler(0,Random(0,360),Random(-14,14)));
    }

    void Pumpkin(Vector3 p, float radius, int variant)
    {
        Pumpkins++;
        // Yaw steps 47° per variant modulo 360, e.g. variant 3 gives 141° and variant 8 gives 16°,
        // so neighbouring variants face different ways.
        Quaternion q=Quaternion.Euler(0,variant*47%360,0);
        Vector3 center=p + Vector3.up*radius*.85f;
        Ellipsoid(center,new Vector3(radius*1.9f,radius*1.7f,radius*1.75f),"orange",q);
        // Nine lobes sit 40° apart at 0.58·radius around the centre. Each is taller than wide,
        // giving the ribbed outline around the main ellipsoid.
        for(int i=0;i<9;i++){ float a=i*Mathf.PI*2/9; Ball(center+new Vector3(Mathf.Sin(a)*radius*.58f,0,Mathf.Cos(a)*radius*.58f),new Vector3(radius*.72f,radius*1.6f,radius*.72f),"orange"); }
        Rod(p+Vector3.up*radius*1.6f,p+new Vector3(.15f,radius*2.0f,.06f),radius*.2f,"wood");
        // f maps face coordinates (x,y in radius units) onto the local −z side of the body,
        // rotated by q. For example, x=.15, y=.16 gives 1−.0225−.0341=.943, sqrt .971, ×.925 plus
        // .02 = .918, so z≈−.918·radius. The Max(.05) keeps the square root defined near the rim.
        Func<float,float,Vector3> f=(x,y)=>center+q*new Vector3(x*radius,y*radius,-radius*(.925f*Mathf.Sqrt(Mathf.Max(.05f,1-x*x-(y*y)/.75f))+.02f));
        Triangle(f(-.64f,.38f),f(-.15f,.16f),f(-.48f,-.03f),"black"); Triangle(f(.64f,.38f),f(.15f,.16f),f(.48f,-.03f),"black");
        // The lit inner eye triangles are pushed 0.012 further along local −z so they lie on top
        // of the black eye triangles.
        Triangle(f(-.55f,.28f)+q*Vector3.back*.012f,f(-.25f,.15f)+q*Vector3.back*.012f,f(-.46f,.04f)+q*Vector3.back*.012f,"pumpkinlight");
        Triangle(f(.55f,.28f)+q*Vector3.back*.012f,f(.25f,.15f)+q*Vector3.back*.012f,f(.46f,.04f)+q*Vector3.back*.012f,"pumpkinlight");
        // Five mouth triangles start at x=−.54 and step .22. Odd i raise the apex by .13, which
        // makes a jagged grin.
        for(int i=0;i<5;i++){float x=-.54f+i*.22f;Triangle(f(x,-.25f),f(x+.23f,-.25f),f(x+.09f,-.59f+(i%2)*.13f),"pumpkinlight");}
        // Only variants divisible by 4 get a light. It sits radius+0.2 in front of the face.
        if (variant%4==0) LocalGlow(center+q*Vector3.back*(radius+.2f),new Color(1f,.34f,.04f),95,5,"PumpkinGlow");
    }

    void Skull(Vector3 p, float scale, float yaw)
    {
        Quaternion q=Quaternion.Euler(0,yaw,0);
        Ellipsoid(p,new Vector3(.7f,.85f,.65f)*scale,"bone",q);
        // Sockets sit at ±0.17 on the face side (local −z). The nose triangle and the five teeth
        // follow on the same side.
        for(int i=-1;i<=1;i+=2) Ellipsoid(p+q*new Vector3(i*.17f,.06f,-.28f)*scale,new Vector3(.23f,.27f,.11f)*scale,"black",q);
        Triangle(p+q*new Vector3(-.08f,-.1f,-.33f)*scale,p+q*new Vector3(.08f,-.1f,-.33f)*scale,p+q*new Vector3(0,.02f,-.34f)*scale,"black");
        for(int i=0;i<5;i++) Box("SkullTooth",p+q*new Vector3(-.18f+i*.09f,-.30f,-.21f)*scale,new Vector3(.07f,.2f,.15f)*scale,"bone",false,yaw);
    }

    void Corpse(Vector3 p,float yaw)
    {
        Corpses++;Quaternion q=Quaternion.Euler(0,yaw,0);
        // w turns an offset in the corpse's own frame into world space: rotate by yaw, then add p.
        // The head lies toward −z and the feet toward +z.
        Func<Vector3,Vector3> w=v=>p+q*v;
        Ellipsoid(w(new Vector3(0,.24f,0)),new Vector3(.75f,.4f,1.1f),"cloth",q);
        Skull(w(new Vector3(.06f,.3f,-.8f)),.73f,yaw);
        Rod(w(new Vector3(-.3f,.25f,-.3f)),w(new Vector3(-.65f,.13f,.1f)),.2f,"cloth");
        Rod(w(new Vector3(-.65f,.13f,.1f)),w(new Vector3(-.87f,.1f,-.3f)),.12f,"bone");
        Rod(w(new Vector3(.3f,.22f,-.3f)),w(new Vector3(.9f,.12f,-.05f)),.18f,"cloth");
        Rod(w(new Vector3(.9f,.12f,-.05f)),w(new Vector3(1.1f,.1f,.4f)),.1f,"bone");
        // s=−1 and s=1 build the left and right legs: thigh, shin, then a black foot at z=1.76.
        for(int s=-1;s<=1;s+=2){Rod(w(new Vector3(s*.2f,.2f,.4f)),w(new Vector3(s*.26f,.12f,1.1f)),.25f,"cloth");Rod(w(new Vector3(s*.26f,.12f,1.1f)),w(new Vector3(s*.4f,.1f,1.65f)),.15f,"cloth");Ellipsoid(w(new Vector3(s*.4f,0.12f,1.76f)),new Vector3(.23f,.2f,.4f),"black",q);}
        Ellipsoid(p+new Vector3(.3f,.012f,-.2f),new Vector3(1.6f,.015f,1.05f),"blood",q);
    }

    void WallEyes(Vector3 p, float scale, float yaw, bool redLights=false)
    {
        // serial is read before the increment, so the first pair is 0. It names the group and is
        // also passed with CircusMotionKind.Eye.
        int serial=EyePairs++;
        Group("BlinkingEyes_"+serial,p,yaw,eyes=>
        {
            // Offsets inside the group omit p, so they are relative to the group origin. Layers
            // stack toward −z: socket, white, iris, slit pupil, then a brow rod. redLights swaps
            // the white and iris material and adds a light per eye.
            for(int i=-1;i<=1;i+=2)
            {
                Vector3 lp=Vector3.right*(i*.5f*scale);
                eyes.Ellipsoid(lp,new Vector3(.73f,.36f,.2f)*scale,"black",Quaternion.identity);
                eyes.Ellipsoid(lp+Vector3.back*.07f,new Vector3(.58f,.27f,.17f)*scale,redLights?"clownredlight":"bone",Quaternion.identity);
                eyes.Ellipsoid(lp+Vector3.back*.155f,new Vector3(.25f,.27f,.08f)*scale,redLights?"clownredlight":"iris",Quaternion.identity);
                eyes.Ellipsoid(lp+Vector3.back*.20f,new Vector3(.065f,.25f,.035f)*scale,"black",Quaternion.identity);
                eyes.Rod(lp+new Vector3(-.38f,.20f,0)*scale,lp+new Vector3(.37f,.12f,0)*scale,.085f*scale,"wood");
                if(redLights) eyes.LocalGlow(lp+Vector3.back*.28f*scale,new Color(1f,.008f,.012f),420,9,"ClownRedEyeLight");
            }
        },CircusMotionKind.Eye,serial);
    }

    void Booth(Vector3 p, float yaw, int style)
    {
        // In the booth frame the back wall is at +z and the counter and front at −z, so the open
        // side faces local −z after rotation.
        Booths++; ReserveMarket(p, 4.2f);
        Quaternion q=Quaternion.Euler(0,yaw,0);
        Func<Vector3,Vector3> w=v=>p+q*v;
        Box("BoothBase",w(new Vector3(0,.18f,0)),new Vector3(5.7f,.36f,4.2f),"wood",true,yaw);
        Box("BoothBack",w(new Vector3(0,2,1.85f)),new Vector3(5.6f,3.8f,.2f),"wood",true,yaw);
        for(int i=-1;i<=1;i+=2)
        {
            Box("BoothSide",w(new Vector3(i*2.7f,2,0)),new Vector3(.2f,3.8f,3.8f),"wood",true,yaw);
            Rod(w(new Vector3(i*2.7f,0,-2)),w(new Vector3(i*2.7f,4.7f,-2)),.17f,"metal");
        }
        Box("BoothCounter",w(new Vector3(0,1.2f,-1.7f)),new Vector3(5.5f,.2f,1.2f),"wood",true,yaw);
        Box("BoothFront",w(new Vector3(0,.65f,-1.95f)),new Vector3(5.4f,1.2f,.15f),"red",true,yaw);
        // Nine awning stripes run from x=−2.4 to 2.4, alternating red and canvas. Each has a
        // hanging flap whose tip drops by 0, .2 or .4 (i%3) and a bulb.
        for(int i=0;i<9;i++)
        {
            float x=-2.4f+i*.6f;
            Box("AwningStripe",w(new Vector3(x,4.1f,-.15f)),new Vector3(.61f,.15f,5.1f),i%2==0?"red":"canvas",false,yaw);
            Vector3 a=w(new Vector3(x-.3f,4.15f,-2.7f)),b=w(new Vector3(x+.3f,4.15f,-2.7f));
            Triangle(a,b,w(new Vector3(x+.08f,3.35f-(i%3)*.20f,-2.7f)),i%2==0?"red":"canvas");
            Ball(w(new Vector3(x,4.35f,-2.65f)),Vector3.one*.13f,"bulb");
        }
        Box("BoothSign",w(new Vector3(0,4.75f,-.2f)),new Vector3(5.8f,.7f,.2f),"red",false,yaw);
        Skull(w(new Vector3(0,4.8f,-.4f)),.65f,yaw);
        WallEyes(w(new Vector3(0,2.7f,1.7f)),1,yaw,false);
        // Four wares sit at x = −1.9, −.65, .6 and 1.85. Even styles show skulls. Odd styles show
        // pumpkins with variants style+i, so style 3 gives 3–6 and only variant 4 glows.
        for(int i=0;i<4;i++)
        {
            Vector3 item=w(new Vector3(-1.9f+i*1.25f,1.55f,.6f));
            if(style%2==0) Skull(item,.55f,yaw); else Pumpkin(item,.34f,style+i);
        }
        LocalGlow(w(new Vector3(0,3.6f,-1.3f)),new Color(1f,.59f,.22f),350,9,"BoothLantern");
    }

    void Barrel(Vector3 p)
    {
        Disk(p+Vector3.up*.65f,.49f,1.3f,"wood",false);
        for(int i=0;i<2;i++) Disk(p+Vector3.up*(.23f+i*.82f),.51f,.085f,"rust",false);
        Box("BarrelCollider",p+Vector3.up*.65f,new Vector3(.8f,1.3f,.8f),"wood",true,0);
    }

    void BuildFairgroundDetails()
    {
        Vector3[] standMarkers =
        {
            new Vector3(-47,0,-28), new Vector3(47,0,-23), new Vector3(-58,0,8), new Vector3(59,0,13),
            new Vector3(-16,0,62), new Vector3(20,0,59), new Vector3(-112,0,-177), new Vector3(-85,0,-110),
            new Vector3(-35,0,-84)
        };
        // Marker 2 faces −90°, marker 3 faces 90°, and other even and odd indices get 12° and
        // −12°. The index doubles as style, so even markers display skulls.
        for(int i=0;i<standMarkers.Length;i++)
            Booth(standMarkers[i],i==2?-90 : i==3 ? 90 : i%2==0?12:-12,i);
        // Each control segment gets five candidates at fractions .08, .28, .48, .68 and .88, each
        // 8–10 units off to alternating sides. A candidate closer than 6 to the approach is
        // dropped along with its corpse (i=1, 4) or barrel and plank (i=2).
        for(int c=0;c<ApproachControls.Length-1;c++)
        {
            Vector3 a=ApproachControls[c],b=ApproachControls[c+1],dir=(b-a);
            Vector3 side=Vector3.Cross(dir.normalized,Vector3.up);
            for(int i=0;i<5;i++)
            {
                Vector3 p=Vector3.Lerp(a,b,(i+.4f)/5f)+side*((i%2==0?1:-1)*Random(8,10));
                p.y=0;if(DistanceToApproach(p)<6)continue;
                Pumpkin(p,Random(.4f,.9f),c*17+i);
                if(i==1||i==4)Corpse(p+side*2.2f,c*27+i*39);
                if(i==2){Barrel(p+side*2);Box("DiscardedPlank",p+side*1.7f+Vector3.up*.08f,new Vector3(2.8f,.12f,.25f),"wood",false,c*33);}
            }
            Vector3 gate=Vector3.Lerp(a,b,.5f);
            // A ruined wall stands 10 units to each side of the segment midpoint. outward is the
            // negated offset, so it points from the wall back toward the path. The yaw turns the
            // wall's −z face toward the path, and the eyes sit 0.32 out on that face.
            for(int side2=-1;side2<=1;side2+=2){Vector3 wp=gate+side*side2*10;wp.y=0;if(DistanceToApproach(wp)<7)continue;Vector3 outward=-side*side2;float yaw=Mathf.Atan2(-outward.x,-outward.z)*Mathf.Rad2Deg;Box("ApproachRuinedWall",wp+Vector3.up*1.4f,new Vector3(3.6f,2.8f,.45f),"wood",true,yaw);WallEyes(wp+Vector3.up*1.8f+outward*.32f,1.5f,yaw,false);}
        }
        for(int i=0;i<55;i++)
        {
            // 55 pumpkins lie on an ellipse centred at z=10 with radii 62 (x) and 56 (z). The skip
            // test removes i=27 and 28 (x≈±3.5, z≈−46), leaving a gap. A barrel is added on every
            // sixth index.
            float a=i*Mathf.PI*2/55; Vector3 p=new Vector3(Mathf.Sin(a)*62,0,10+Mathf.Cos(a)*56);
            if(p.z<-40&&Mathf.Abs(p.x)<10)continue;
            Pumpkin(p,Random(.4f,.85f),i);if(i%6==0)Barrel(p+Vector3.right*2);
        }
        // 3600 rejection-sampled attempts, with rejected points not retried, so fewer tufts are
        // made. The exclusions keep grass off the approach, the landmarks, the tent area 17 ahead
        // of Main and the strip |x|<6 for z between −62 and 52.
        for(int i=0;i<3600;i++)
        {
            Vector3 p=new Vector3(Random(-155,135),0,Random(-286,99));
            if(DistanceToApproach(p)<5.4f||(p-Ship).magnitude<18||(p-(Main+Vector3.forward*17)).magnitude<24||(p-Carousel).magnitude<15||(p-Wheel).magnitude<14||(p-MapBoard).magnitude<5||(p.z>-62&&p.z<52&&Mathf.Abs(p.x)<6))continue;
            GrassTuft(p,Random(.3f,.95f));
        }
        for(int c=0;c<Approach.Length-1;c++)
        {
            Vector3 segment=Approach[c+1]-Approach[c],lateral=Vector3.Cross(segment.normalized,Vector3.up);
            // Tufts are placed every 0.8 units along each Approach segment, three per side at
            // lateral 4.6, 5.3 and 6.0 plus up to 0.5. A zero-length segment adds none because s<0
            // fails at once.
            for(float s=0;s<segment.magnitude;s+=.8f)for(int side=-1;side<=1;side+=2)for(int k=0;k<3;k++)
            {
                Vector3 p=Approach[c]+segment.normalized*s+lateral*side*(4.6f+k*.7f+Random(0,.5f));p.y=.01f;GrassTuft(p,Random(.4f,.95f));
            }
        }
        for(int i=0;i<700;i++)
        {
            // 700 tufts fill a band just outside the pumpkin ring, with x radius 66–73 and z
            // radius 60–66. The same kind of front gap is cut at z<−45, |x|<9.
            float a=Random(0,Mathf.PI*2);Vector3 p=new Vector3(Mathf.Sin(a)*Random(66,73),0,10+Mathf.Cos(a)*Random(60,66));
            if(p.z<-45&&Mathf.Abs(p.x)<9)continue;GrassTuft(p,Random(.4f,1.1f));
        }
        BrokenCart(new Vector3(-104,0,-142),42);BrokenCart(new Vector3(41,0,-47),-30);
        // 60 boulder attempts, rejected ones not retried. i is passed through as the boulder's
        // index.
        for(int i=0;i<60;i++)
        {
            Vector3 p=new Vector3(Random(-140,125),0,Random(-267,90));
            if(DistanceToApproach(p)<10||(p-Ship).magnitude<20||(p-Main).magnitude<28||(p-Carousel).magnitude<14||(p-Wheel).magnitude<14)continue;
            Boulder(p,new Vector3(Random(.8f,2),Random(.4f,1.2f),Random(.9f,2.8f)),i);
        }
        for(int side=-1;side<=1;side+=2)
        {
            // Flanking Main, the pumpkins get variants 2 and 4, so only the right one glows. The
            // corpses get yaw ∓72.
            Pumpkin(Main+new Vector3(side*6,0,-4),1.0f,side+3);
            Corpse(Main+new Vector3(side*9,0,-7),side*72);
        }
    }

    void DetailedTent()
    {
        // The tent centre is 20 units behind Main along +z. Main itself holds the face built
        // below.
        Vector3 c=Main+new Vector3(0,0,20);
        Cone(c+Vector3.up*7.7f,21,15.5f,64,true);
        for(int i=0;i<80;i++)
        {
            float a=i*Mathf.PI*2/80;
            Vector3 p=c+new Vector3(Mathf.Cos(a)*19.6f,3.9f,Mathf.Sin(a)*19.6f);
            // 80 panels, 4.5° apart at radius 19.6, give a spacing of about 1.54, so the 1.72-wide
            // panels overlap. Yaw 90−a turns each panel's width along the tangent. Colours change
            // every two panels.
            Box("SealedTentWall",p,new Vector3(1.72f,7.8f,.55f),i%4<2?"red":"canvas",true,90-a*Mathf.Rad2Deg);
            if(i%4==0)
            {
                // Every fourth panel gets a guy rope from the eave at radius 20 to the ground at
                // radius 24, plus a bulb.
                Rod(c+new Vector3(Mathf.Cos(a)*20,7.8f,Mathf.Sin(a)*20),c+new Vector3(Mathf.Cos(a)*24,0,Mathf.Sin(a)*24),.06f,"wood");
                Ball(c+new Vector3(Mathf.Cos(a)*20.8f,7.8f,Mathf.Sin(a)*20.8f),Vector3.one*.24f,"bulb");
            }
        }
        // Sealed entrance. No door leaf or aperture.
        Box("TentSealedFront",Main+new Vector3(0,3.9f,1.25f),new Vector3(14,7.8f,.65f),"red",true,0);
        Rod(c,c+Vector3.up*25,.32f,"metal");
        TornPennant(c+new Vector3(1.4f,25,0),3,1.7f,"red");
        Ball(Main+new Vector3(0,10,.1f),new Vector3(12.8f,10,3.3f),"cream");
        for(int side=-1;side<=1;side+=2)
        {
            Ball(Main+new Vector3(side*4.8f,4.7f,-.15f),new Vector3(3.6f,8.2f,3),"cream");
            Ball(Main+new Vector3(side*5.25f,4.7f,-1.55f),new Vector3(1.8f,1.4f,.35f),"red");
            Rod(Main+new Vector3(side*1.4f,10.7f,-1.7f),Main+new Vector3(side*4,11.45f,-1.5f),.4f,"black");
            // Twelve random red puffs per side, above and outside the cheeks.
            for(int i=0;i<12;i++) Ball(Main+new Vector3(side*Random(5.9f,7.6f),Random(7.5f,12.1f),Random(-.5f,.4f)),new Vector3(Random(1.2f,2.2f),Random(1.1f,2),1.5f),"red");
            Rod(Main+new Vector3(side*3.2f,.4f,-1.3f),Main+new Vector3(side*3.2f,2.6f,-1.3f),.5f,"red");
            for(int i=0;i<3;i++) Rod(Main+new Vector3(side*(2.8f+i*.3f),8,-1.6f),Main+new Vector3(side*(3.1f+i*.3f),6.3f-i*.4f,-1.6f),.1f,"blood");
        }
        WallEyes(Main+new Vector3(0,9.25f,-2.1f),4.4f,0,true);
        // Mouth and teeth.
        Box("MouthDarkRecess",Main+new Vector3(0,2.5f,.65f),new Vector3(6.3f,5,.2f),"black",false,0);
        // 25 balls on a half-ellipse (0 to π, 3.2 wide, 3 tall) form the upper lip arch above
        // y=2.4.
        for(int i=0;i<=24;i++){float a=i*Mathf.PI/24;Ball(Main+new Vector3(Mathf.Cos(a)*3.2f,2.4f+Mathf.Sin(a)*3,-1.1f),new Vector3(.55f,.6f,.55f),"red");}
        Ball(Main+new Vector3(0,.35f,-1),new Vector3(6.7f,.6f,.65f),"red");
        // Eight teeth from x=−2.7 in .77 steps. Their height drops with |x| so the outer teeth
        // follow the arch down.
        for(int i=0;i<8;i++)
        {
            float x=-2.7f+i*.77f;
            Triangle(Main+new Vector3(x-.23f,4.95f-Mathf.Abs(x)*.12f,-1.25f),Main+new Vector3(x+.23f,4.95f-Mathf.Abs(x)*.12f,-1.25f),Main+new Vector3(x,4.25f-Mathf.Abs(x)*.10f,-1.35f),"bone");
        }
        // Nose and forehead jewel.
        Ball(Main+new Vector3(0,7.2f,-2),new Vector3(2.5f,2.3f,2.1f),"red");
        Cone(Main+new Vector3(0,14.1f,.5f),2.1f,4.5f,24,false);Ball(Main+new Vector3(0,18.8f,.5f),Vector3.one*.55f,"gold");
        // Two mirrored black triangles share the base at y=12.4 and together form a diamond from
        // 11.7 to 13.2.
        Triangle(Main+new Vector3(-.45f,12.4f,-1.65f),Main+new Vector3(0,13.2f,-1.55f),Main+new Vector3(.45f,12.4f,-1.65f),"black");
        Triangle(Main+new Vector3(-.45f,12.4f,-1.65f),Main+new Vector3(0,11.7f,-1.65f),Main+new Vector3(.45f,12.4f,-1.65f),"black");
        DoorSocket("ClownMain",MainDoor,0,true);
        StreetLamp(Main+new Vector3(-8,0,-5),400,true);StreetLamp(Main+new Vector3(8,0,-5),401,true);
        LocalGlow(Main+new Vector3(0,5.7f,-3.5f),new Color(.35f,.8f,.67f),1100,17,"ClownFaceLight");
    }
}
}
