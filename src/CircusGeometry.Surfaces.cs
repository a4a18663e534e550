/*
 * Builds the procedural hedges, cart prop, surface textures, sky dome and maze-to-world positions
 * for the circus scene. ConfigureSurface builds a texture for each surface key, loading the hedge
 * image from disk when it exists and painting the rest. It then derives a normal map from that
 * texture's brightness and caches both in surfaceTextures, so each key is built only once.
 * SurfaceBox caches scaled cube meshes in the same way, keyed by size and material. Noise and
 * SmoothNoise give repeatable per-pixel values. InitializeNightMaterial registers the "sky"
 * material in palette, and NightSky's dome is shaped with that name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
namespace CircusLabyrinth {
  public sealed partial class CircusGeometry {
    /// <summary>
    /// Builds one hedge segment from a closed core box, two wavy sheets outside its long faces
    /// joined into a shell, a layer-8 collider node and twelve leaf cards. Local x runs along the
    /// longer footprint axis, and q turns it 90 degrees when size.z is the longer one. For example,
    /// size (1,h,6) gives primary 6, secondary 1 and a 90 degree yaw.
    /// </summary>
    void DetailedHedge(Vector3 p,Vector3 size,int index){
      HedgeSections++;
      bool longX=size.x>size.z;float primary=Mathf.Max(size.x,size.z),secondary=Mathf.Min(size.x,size.z);
      Quaternion q=Quaternion.Euler(0,longX?0:90,0);
      Box("HedgeClosedCore",p+Vector3.up*HedgeHeight*.5f,size,index%4==0?"leaf":"hedge");
      var v=new List<Vector3>();var uv=new List<Vector2>();var t=new List<int>();
      for(int side=-1;side<=1;side+=2){
        int o=v.Count;
        // Each side is a 5-row by 10-column grid, so side -1 fills indices 0–49 and side +1 fills
        // 50–99. The joining code below depends on these fixed offsets: sheetOffset is 50 and the
        // top row starts at 40.
        for(int row=0;row<=4;row++)for(int col=0;col<=9;col++){
          float along=(col/9f-.5f)*primary,rise=row/4f*(HedgeHeight+.15f+.06f*Mathf.Sin(col*1.7f+index));
          // Each sheet sits 0.14 plus a wobble of up to 0.05 beyond half the thickness, so it
          // stays outside the core box. The rise overshoots HedgeHeight by about 0.09 to 0.21.
          float depth=side*(secondary*.5f+.14f+.05f*Mathf.Sin(col*2.3f+row*1.9f+index));
          v.Add(new Vector3(along,rise,depth));uv.Add(new Vector2(along*.45f,rise*.45f));
          // The winding is reversed between the two sides so that both sheets face outward. ni is
          // the vertex one row above i.
          if(col<9&&row<4){int i=o+row*10+col;int ni=i+10;if(side==1){t.AddRange(new[]{i,i+1,ni,i+1,ni+1,ni});}else{t.AddRange(new[]{i,ni,i+1,i+1,ni,ni+1});}}}}
      // Add copies its three vertices instead of reusing them. This gives the caps their own UV
      // projection (z/y on the ends, x/z on top and bottom) and keeps RecalculateNormals from
      // smoothing across the cap edges.
      int sheetOffset=50;Action<int,int,int,bool>Add=(a,b,c,end)=>{int oo=v.Count;foreach(int k in new[]{a,b,c}){Vector3 u=v[k];v.Add(u);uv.Add(end?new Vector2(u.z*.45f,u.y*.45f):new Vector2(u.x*.45f,u.z*.45f));}t.AddRange(new[]{oo,oo+1,oo+2});};
      // For each of the 9 column gaps, this closes the top between rows 40–49 and 90–99 and the
      // bottom between rows 0–9 and 50–59.
      for(int i=0;i<9;i++){int low=40+i,high=low+sheetOffset;Add(low,high,low+1,false);Add(low+1,high,high+1,false);Add(i,i+1,i+sheetOffset,false);Add(i+1,i+sheetOffset+1,i+sheetOffset,false);}
      // Closes the column-0 and column-9 ends one row at a time, with opposite winding so that
      // both caps face outward.
      for(int row=0;row<4;row++)for(int column=0;column<=9;column+=9){int s=row*10+column,t0=s+10,s2=s+sheetOffset,t2=t0+sheetOffset;if(column==0){Add(s,s2,t0,true);Add(s2,t2,t0,true);}else{Add(s,t0,s2,true);Add(s2,t0,t2,true);}}
      var m=new Mesh{name="OrganicHedge_"+index};m.vertices=v.ToArray();m.triangles=t.ToArray();m.uv=uv.ToArray();m.RecalculateNormals();m.RecalculateTangents();
      Shape(m,p,Vector3.one,index%4==0?"leaf":"hedge",q);
      // The collider takes size unrotated because size is already given in world axes.
      var wall=Node("HedgeWall_"+index);wall.layer=8;wall.transform.localPosition=p+Vector3.up*HedgeHeight*.5f;wall.AddComponent<BoxCollider>().size=size;
      // One leaf mesh is built lazily and then shared by every hedge.
      if(leafSpray==null){
        leafSpray=new Mesh{name="BroadHedgeLeaves"};
        leafSpray.vertices=new[]{new Vector3(0,0,.02f),new Vector3(-.19f,0.09f,0),new Vector3(-.12f,.25f,0),new Vector3(0,0.34f,.03f),new Vector3(.15f,0.24f,0),new Vector3(.19f,0.09f,0)};
        leafSpray.triangles=new[]{0,1,2,0,2,3,0,3,4,0,4,5};
        leafSpray.uv=new[]{new Vector2(.5f,0),new Vector2(0,.25f),new Vector2(.1f,.75f),new Vector2(.5f,1),new Vector2(.9f,.75f),new Vector2(1,.25f)};
        MakeDoubleSided(leafSpray);
      }
      for(int i=0;i<12;i++){
        // Even i puts a card on the +z face and odd i on the -z face, 0.09 outside half the
        // thickness. The height range .25–4.7 is fixed and does not depend on HedgeHeight.
        int flatSide=i%2==0?1:-1;var a=new Vector3(Random(-primary*.5f,primary*.5f),Random(.25f,4.7f),flatSide*(secondary*.5f+.09f));
        // The extra 180 degree yaw on the -z side turns those cards outward.
        Shape(leafSpray,p+q*a,new Vector3(Random(.7f,1.3f),Random(.7f,1.3f),1),i%3==0?"leaf":"hedge",q*Quaternion.Euler(Random(-15,15),(flatSide==1?0:180)+Random(-20,20),Random(-55,55)));
      }
    }
    /// <summary>
    /// Wraps a cart-local offset into world space around p using the yaw. Each side gets four rails
    /// and two wheels; each wheel has 10 spokes and a 16-segment rim of radius 0.65 in the local
    /// y–z plane.
    /// </summary>
    void BrokenCart(Vector3 p,float yaw){Quaternion q=Quaternion.Euler(0,yaw,0);Func<Vector3,Vector3>w=o=>p+q*o;
      Box("CartBed",w(new Vector3(0,.85f,0)),new Vector3(2.6f,.25f,4.2f),"wood",true,yaw);
      for(int s=-1;s<=1;s+=2){for(int level=0;level<4;level++)Box("CartRail",w(new Vector3(s*1.3f,1.25f+level*.35f,0)),new Vector3(.1f,.22f,3.9f),level%2==0?"red":"wood",false,yaw);
        for(int end=-1;end<=1;end+=2){Vector3 axle=w(new Vector3(s*1.47f,.52f,end*1.5f));for(int spoke=0;spoke<10;spoke++){float a=spoke*Mathf.PI*2/10;Rod(axle,axle+q*new Vector3(0,Mathf.Sin(a)*.65f,Mathf.Cos(a)*.65f),.055f,"wood");}for(int seg=0;seg<16;seg++){float a=seg*Mathf.PI*2/16,b=(seg+1)*Mathf.PI*2/16;Rod(axle+q*new Vector3(0,Mathf.Sin(a)*.65f,Mathf.Cos(a)*.65f),axle+q*new Vector3(0,Mathf.Sin(b)*.65f,Mathf.Cos(b)*.65f),.1f,"rust");}
      }}
      // The boards use world offsets rather than w, so they always land on the +z side of p
      // whatever the yaw.
      for(int i=0;i<6;i++)Box("ScatteredCartBoard",p+new Vector3(Random(-3,3),.05f,Random(2.5f,5)),new Vector3(.3f,.1f,Random(1.3f,2.5f)),"wood",false,Random(0,180));
      Corpse(w(new Vector3(0,1,0)),yaw);Pumpkin(w(new Vector3(-.5f,1,1.2f)),.5f,8);
    }
    void ConfigureSurface(Material material,string name){
      // "leaf" shares the hedge texture and normal map, so both build and cache under the "hedge"
      // key.
      string key=name=="leaf"?"hedge":name;
      if(!surfaceTextures.TryGetValue(key,out var texture)){
        texture=new Texture2D(512,512,TextureFormat.RGBA32,true);
        if(key=="hedge"&&TextureDirectory!=null&&File.Exists(System.IO.Path.Combine(TextureDirectory,"hedge-foliage.png"))){ImageConversion.LoadImage(texture,File.ReadAllBytes(System.IO.Path.Combine(TextureDirectory,"hedge-foliage.png")));}else{var pixels=new Color[512*512];
      // n is a per-pixel hash in 0..1. weave blends value noise on 64 and 16 pixel cells. The
      // final else branch uses both as the default look.
      for(int y=0;y<512;y++)for(int x=0;x<512;x++){float nx=x/512f,ny=y/512f;float n=Noise(x,y),weave=SmoothNoise(x,y,64)*.6f+SmoothNoise(x,y,16)*.4f;Color o=Color.white*(.58f+.4f*n);
        // The checker is made of 128-pixel tiles, four per side, alternating between two colours.
        // Pixels within 2 of a tile edge become dark grout.
        if(key=="checker"){bool dark=((x/128+y/128)&1)==0;float rim=Mathf.Min(x%128,Mathf.Min(y%128,Mathf.Min(127-x%128,127-y%128)));o=(dark?new Color(.68f,.61f,.43f):new Color(.055f,.066f,.058f))*(.72f+.28f*n);if(rim<2f)o=new Color(.075f,.065f,.045f);
          float floral=Mathf.Sin(nx*32+ny*9)*Mathf.Sin(ny*21-nx*5);if(floral>.55f)o=Color.Lerp(o,new Color(.18f,.13f,.06f),(floral-.55f)*1.5f);
        }else if(key=="boulder"){float crack=SmoothNoise(x,y,8),vein=Mathf.Sin(x*.029f+y*.043f+weave*7);o=Color.Lerp(new Color(.30f,.32f,.30f),new Color(.82f,.79f,.71f),weave)*(.78f+.22f*n);if(Mathf.Abs(vein)<.045f)o*=.55f;if(crack>.64f)o=Color.Lerp(o,new Color(.63f,.66f,.65f),(crack-.64f)*1.2f);if(weave<.35f)o=Color.Lerp(o,new Color(.17f,.23f,.12f),.3f);
        }else if(key=="horseporcelain"){float weaveA=Mathf.Sin(x*.043f+Mathf.Sin(y*.028f)*2.2f),weaveB=Mathf.Sin(y*.055f+Mathf.Sin(x*.019f)*2);o=Color.white*(.66f+.2f*n+.12f*weave);if(Mathf.Abs(weaveA)<.035f||Mathf.Abs(weaveB)<.027f&&weaveA>.15f)o=new Color(.055f,.065f,.05f);if(weave<.36f)o=Color.Lerp(o,new Color(.19f,.09f,.045f),.55f);
        }else if(key=="horsesaddle")o=Color.white*(.35f+.3f*n+.16f*Mathf.Sin(x*.11f)*Mathf.Sin(y*.13f));
        else if(key=="wood"){float grain=Mathf.Sin(x*.19f+Mathf.Sin(y*.013f)*4);o=Color.white*(.50f+.17f*grain+.25f*n);if(x%128<3)o=Color.white*.15f;}
        else if(key=="trap"){float hex=Mathf.Sin(x*.034f+Mathf.Sin(y*.06f)*2f);o=Color.white*(.35f+.3f*n+.16f*Mathf.Sin(y*.13f));if(Mathf.Abs(hex)<.065f||y%128<5)o=new Color(.04f,.025f,.015f);if((x+y)%180<24)o=Color.Lerp(o,new Color(.8f,.55f,.18f),.55f);
        }else if(key=="pine"){float y1=Mathf.Sin(x*.65f+y*.39f)*Mathf.Sin(x*.19f-y*.8f);o=Color.white*(.35f+.3f*n+.25f*Mathf.Abs(y1));}
        else if(key=="canvas"||key=="cloth"||key=="bandage"||key=="rags"||key=="purple"){float thread=.55f+.28f*n,seam=y%3==0||x%3==0?.08f:0;o=Color.white*(thread+seam);}
        else if(key=="orange")o=Color.white*(.65f+.25f*n+.1f*Mathf.Cos(nx*60));
        else if(key=="hedge")o=new Color(.14f,.31f,.07f)*(.5f+n);
        else o=Color.white*(.40f+.35f*n+.20f*weave);
        // The row-major index y*512+x matches the order SetPixels expects.
        pixels[y*512+x]=o;}texture.SetPixels(pixels);texture.Apply();}
        texture.name="CircusSurface_"+key;texture.wrapMode=TextureWrapMode.Repeat;texture.filterMode=FilterMode.Trilinear;texture.anisoLevel=8;surfaceTextures[key]=texture;
      }
      material.SetTexture(hdrp?"_BaseColorMap":"_MainTex",texture);material.SetTextureScale(hdrp?"_BaseColorMap":"_MainTex",Vector2.one);
      string normalKey=key+"-normal";
      // Builds the normal map from central differences of grayscale. The neighbour indices wrap,
      // for example (x+w-1)%w, so the map tiles seamlessly like its source.
      if(!surfaceTextures.TryGetValue(normalKey,out var normalMap)){Color[] src=texture.GetPixels();int w=texture.width,h=texture.height;var normals=new Color[w*h];
        // Slopes are scaled by 1.8, negated and normalized, then packed from -1..1 into 0..1. A
        // flat area gives left=up=0, n=(0,0,1) and the colour (.5,.5,1).
        for(int y=0;y<h;y++)for(int x=0;x<w;x++){float left=src[y*w+(x+1)%w].grayscale-src[y*w+(x+w-1)%w].grayscale;float up=src[((y+1)%h)*w+x].grayscale-src[((y+h-1)%h)*w+x].grayscale;Vector3 n=new Vector3(-left*1.8f,-up*1.8f,1).normalized;normals[y*w+x]=new Color(n.x*.5f+.5f,n.y*.5f+.5f,n.z*.5f+.5f,1);}
        // The final true constructor argument marks the texture as linear, so its values are not
        // treated as sRGB colour.
        normalMap=new Texture2D(w,h,TextureFormat.RGBA32,true,true){name="CircusSurface_"+normalKey};normalMap.SetPixels(normals);normalMap.Apply();normalMap.wrapMode=TextureWrapMode.Repeat;normalMap.filterMode=FilterMode.Trilinear;normalMap.anisoLevel=8;surfaceTextures[normalKey]=normalMap;}
      material.SetTexture(hdrp?"_NormalMap":"_BumpMap",normalMap);material.EnableKeyword(hdrp?"_NORMALMAP_TANGENT_SPACE":"_NORMALMAP");if(hdrp)material.EnableKeyword("_NORMALMAP");material.SetFloat(hdrp?"_NormalScale":"_BumpScale",.65f);
    }
    /// <summary>
    /// An integer hash: unchecked lets the multiplications wrap, and the low 16 bits divided by
    /// 65535 give a value in 0..1. The same x,y always gives the same value.
    /// </summary>
    static float Noise(int x,int y){unchecked{int h=x*374761393+y*668265263;h=(h^(int)((uint)h>>13))*1274126177;return((uint)((h^(int)((uint)h>>16))&65535))/65535f;}}
    /// <summary>
    /// Value noise with smoothstep-faded bilinear blending. The modulo by count wraps the lattice
    /// across 512 pixels: with period 64, count is 8, so at x=511 the cell gx+1=8 wraps to 0.
    /// </summary>
    static float SmoothNoise(int x,int y,int period){int gx=x/period,gy=y/period;float fx=(x%period)/(float)period,fy=(y%period)/(float)period;fx=fx*fx*(3-2*fx);fy=fy*fy*(3-2*fy);int count=512/period;float a=Noise(gx%count,gy%count),b=Noise((gx+1)%count,gy%count),c=Noise(gx%count,(gy+1)%count),d=Noise((gx+1)%count,(gy+1)%count);return((a+(b-a)*fx)*(1-fy))+((c+(d-c)*fx)*fy);}
    /// <summary>
    /// Round-trip "R" formatting with invariant culture keeps distinct float sizes on distinct
    /// keys, whatever the locale.
    /// </summary>
    Mesh SurfaceBox(Vector3 size,string material){string key=size.x.ToString("R",CultureInfo.InvariantCulture)+":"+size.y.ToString("R",CultureInfo.InvariantCulture)+":"+size.z.ToString("R",CultureInfo.InvariantCulture)+":"+material;if(surfaceBoxes.TryGetValue(key,out Mesh mesh))return mesh;
      // texel is the number of texture repeats per world unit.
      Vector3[] vertices=(Vector3[])cubeMesh.vertices.Clone(),normals=cubeMesh.normals;Vector2[] uvs=new Vector2[vertices.Length];float texel=material=="checker"?.36f:material=="path"||material=="ground"?.45f:material=="hedge"||material=="leaf"?.45f:.7f;
      for(int v=0;v<vertices.Length;v++){vertices[v]=Vector3.Scale(vertices[v],size);Vector3 local=vertices[v],n=normals[v];
        // Box projection: faces with a mostly-y normal take x/z, mostly-x faces take z/y, and the
        // rest take x/y. Because the UVs come from scaled positions, texture density does not
        // depend on box size; a 4-unit span at .45 gives 1.8 repeats.
        uvs[v]=Mathf.Abs(n.y)>.5f?new Vector2(local.x*texel,local.z*texel):Mathf.Abs(n.x)>.5f?new Vector2(local.z*texel,local.y*texel):new Vector2(local.x*texel,local.y*texel);
      }
      mesh=new Mesh{name="CircusSurfaceBox",vertices=vertices,triangles=cubeMesh.triangles,uv=uvs};mesh.RecalculateNormals();mesh.RecalculateTangents();surfaceBoxes[key]=mesh;return mesh;}
    void InitializeNightMaterial(){
      // Falls back to a lit shader when the unlit one is not found.
      Shader shader=Shader.Find(hdrp?"HDRP/Unlit":"Unlit/Texture");
      if(shader==null)shader=Shader.Find(hdrp?"HDRP/Lit":"Standard");
      var m=new Material(shader){name="Circus_NightSky"};
      if(!surfaceTextures.TryGetValue("night",out Texture2D texture)){
        texture=new Texture2D(1024,512,TextureFormat.RGBA32,false);
        var pixels=new Color[1024*512];
        for(int y=0;y<512;y++)for(int x=0;x<1024;x++){
          float h=y/512f,n=Mathf.Sin(x*.028f+Mathf.Sin(y*.025f)*2)*Mathf.Sin(x*.008f-y*.035f);
          // Blends from a dark teal at the bottom row to near black at the top, with faint bands
          // where n is positive.
          Color c=Color.Lerp(new Color(.015f,.038f,.049f),new Color(.003f,.007f,.017f),h)+new Color(.010f,.018f,.020f)*Mathf.Max(0,n);
          // Stars appear only above the lowest quarter. Noise moves in steps of 1/65535, so about
          // 52 of those steps exceed .9992.
          if(h > .25f&&Noise(x+1209,y+243)>.9992f)c=new Color(.28f,.35f,.39f);
          pixels[y*1024+x]=c;
        }
        texture.name="CircusNightSky";texture.SetPixels(pixels);texture.Apply();surfaceTextures["night"]=texture;
      }
      m.SetTexture(hdrp?"_UnlitColorMap":"_MainTex",texture);m.SetColor(hdrp?"_UnlitColor":"_Color",Color.white);m.EnableKeyword("_UNLIT_COLOR_MAP");palette.Add("sky",m);Materials.Add(m);
    }
    void NightSky(bool interior=false){
      var vertices=new Vector3[25*49];var uv=new Vector2[vertices.Length];
      // A UV sphere with 25 rings of 49 columns, running from the bottom pole (y=0) to the top.
      // Column 48 repeats column 0's position so u can reach 1 without wrapping. The radius is 190
      // inside and 420 outside.
      for(int y=0;y<=24;y++)for(int x=0;x<=48;x++){float nx=x/48f,ny=y/24f,u=nx*Mathf.PI*2,v=ny*Mathf.PI;int index=y*49+x;vertices[index]=new Vector3(Mathf.Sin(v)*Mathf.Cos(u),-Mathf.Cos(v),Mathf.Sin(v)*Mathf.Sin(u))*(interior?190f:420f);uv[index]=new Vector2(nx,ny);}
      var triangles=new List<int>();
      for(int y=0;y<24;y++)for(int x=0;x<48;x++){int i=y*49+x,j=i+49;triangles.AddRange(new[]{i,i+1,j,i+1,j+1,j});}
      var sky=new Mesh{name="CircusInsideFacingSky",vertices=vertices,triangles=triangles.ToArray(),uv=uv};
      sky.RecalculateNormals();Shape(sky,interior?new Vector3(0,30,0):new Vector3(-16,40,-100),Vector3.one,"sky",Quaternion.identity);
      Ball(interior?new Vector3(65,100,70):new Vector3(110,180,170),Vector3.one*(interior?15:24),"moon");
    }
    /// <summary>
    /// Unity's bool conversion skips renderers that are null or destroyed.
    /// </summary>
    public void SetSkyVisible(bool visible){foreach(MeshRenderer renderer in Skies)if(renderer)renderer.enabled=visible;}
    /// <summary>
    /// Gives the floor cell's position, raised by floor*FloorSpacing.
    /// </summary>
    public Vector3 StackCell(MazeStack stack,int floor,int cell)=>Cell(stack.Floors[floor],cell)+Vector3.up*(floor*MazeStack.FloorSpacing);
    /// <summary>
    /// Yaw is plan.Direction quarter turns plus 180; for example, Direction 1 gives 270 degrees.
    /// </summary>
    public Vector3 ParkourRewardPosition(MazeStack stack,MazeHazardPlan plan){var rot=Quaternion.Euler(0,(plan.Direction*90+180)%360,0);
      // With a landing cell, the reward sits 1.6 along the rotated x axis and .08 above that cell.
      if(plan.LandingCell>=0)return StackCell(stack,plan.Floor,plan.LandingCell)+rot*new Vector3(1.6f,.08f,0);
      // Otherwise the reward sits at the midpoint between Cell and NearCell, moved along rotated z
      // by Length/2-1.1. Length 4 gives 0.9.
      return (StackCell(stack,plan.Floor,plan.Cell)+StackCell(stack,plan.Floor,plan.NearCell))*.5f+rot*new Vector3(1.6f,.08f,plan.Length*.5f-1.1f);}
  }
}
