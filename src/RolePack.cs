/*
 * Opens a character ZIP, validates its manifest and character JSON, and turns the sprite poses of
 * selected actions into decoded frames. Read drives the path: Json (through BoundedRead) parses
 * both documents, then LoadClip and Frames pick poses, and Decode checks each PNG header before
 * decoding a downscaled bitmap. Within one call, every frame list shares an image cache, so a
 * repeated sprite is decoded once and counts once toward the cache cap. ReadAction reopens
 * SourcePath later, so the ZIP must still exist at that path, and ReadPreview runs the same size
 * checks on its own.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Markup;

namespace Telrilio.Helper {
internal sealed class RolePack {
    /// <summary>
    /// Unanchored and case-insensitive, so a match anywhere in an action's name or embedType
    /// excludes that action in IsCharacterMotion.
    /// </summary>
    static readonly Regex windowAction = new Regex("WithIE|ThrowIE|AlongIE|OfIE|OnIE|IE(Wall|Bottom|Ceiling|Edge|Left|Right)|IE[をのにへ]", RegexOptions.IgnoreCase);
    /// <summary>
    /// Upper bound on the ZIP file's size, checked in Read and ReadPreview before the archive is
    /// opened.
    /// </summary>
    internal const int MaxBytes=201326592;
    internal string Name;
    internal string Slug;
    /// <summary>
    /// The manifest's tickMs clamped to 16..125; for example 10 becomes 16 and 200 becomes 125.
    /// </summary>
    internal int Tick;
    internal List<Frame> Walk;
    internal List<Frame> Idle;
    internal ActionData Climb;
    internal ActionData Quiet;
    internal ActionData Favorite;
    internal ActionData FavoriteVariation;
    internal ActionData Surprise;
    /// <summary>
    /// Kept so ReadAction can build frames after Read has closed the archive.
    /// </summary>
    Character character;
    internal string SourcePath;
    /// <summary>
    /// Rejects a declared length below 1 or above limit, copies in 32 KB chunks, and throws if the
    /// stream gives more or fewer bytes than declared, so the real content cannot outgrow the
    /// declared size. The stream is rewound to position 0 for the caller.
    /// </summary>
    static MemoryStream BoundedRead(ZipArchiveEntry entry,int limit){if(entry.Length<1 || entry.Length>limit)throw new InvalidDataException(); var result=new MemoryStream((int)entry.Length); using(var source=entry.Open()){ var buffer=new byte[32768]; int read; while((read=source.Read(buffer,0,buffer.Length))>0){ if(result.Length+read>entry.Length)throw new InvalidDataException(); result.Write(buffer,0,read); }} if(result.Length!=entry.Length)throw new InvalidDataException(); result.Position=0; return result;}
    /// <summary>
    /// Filled in Read with actions that pass the name, type and image checks, first of each name
    /// only; ambient and tap lookups search this list.
    /// </summary>
    internal readonly List<ActionData> Actions=new List<ActionData>();
    internal readonly List<ActionData> Activities=new List<ActionData>();
    /// <summary>
    /// The value is null for actions whose art was not decoded at load time (the lazy path in
    /// Read).
    /// </summary>
    internal readonly Dictionary<ActionData,List<Frame>> AmbientClips=new Dictionary<ActionData,List<Frame>>();
    internal readonly Dictionary<string,ActionData> TapActions=new Dictionary<string,ActionData>();
    internal readonly Dictionary<string,ActionData> PoseTaps=new Dictionary<string,ActionData>();
    /// <summary>
    /// The entry must exist and be 1 byte to 8 MiB; the serializer also limits text length and
    /// nesting depth (64).
    /// </summary>
    static T Json<T>(ZipArchive zip,string name){ var e=zip.GetEntry(name); if(e==null || e.Length<=0 || e.Length>8388608) throw new InvalidDataException(); using(var reader=new StreamReader(BoundedRead(e,8388608),Encoding.UTF8)) return new JavaScriptSerializer{MaxJsonLength=8388608,RecursionLimit=64}.Deserialize<T>(reader.ReadToEnd()); }
    /// <summary>
    /// Checks run in order: file size, entry count, then a manifest that must have schemaVersion 2,
    /// point at character.json, be "ready" and have a non-blank name of at most 200 characters; any
    /// failure throws InvalidDataException.
    /// </summary>
    internal static RolePack Read(string path){ if(new FileInfo(path).Length>MaxBytes) throw new InvalidDataException(); using(var zip=ZipFile.OpenRead(path)){ if(zip.Entries.Count>16000) throw new InvalidDataException(); var m=Json<Manifest>(zip,"manifest.json"); if(m==null || m.schemaVersion!=2 || m.character!="character.json" || m.status!="ready" || string.IsNullOrWhiteSpace(m.name) || m.name.Length>200) throw new InvalidDataException(); var c=Json<Character>(zip,"character.json"); if(c==null || c.actions==null || c.sprites==null) throw new InvalidDataException(); var images=new Dictionary<string,BitmapSource>(); var pack=new RolePack{SourcePath=path,character=c,Name=m.name,Slug=m.slug,Tick=Math.Max(16,Math.Min(125,m.tickMs))};
        // Falls back to the "run" control when "walk" is missing or yields no frames.
        pack.Walk=LoadClip(zip,c,m,"walk",images) ?? LoadClip(zip,c,m,"run",images);
        pack.Idle=LoadClip(zip,c,m,"idle",images);
        // With neither clip, the first action that yields frames becomes Idle; if none does, the
        // pack is rejected.
        if(pack.Walk==null && pack.Idle==null){ foreach(var action in c.actions){ pack.Idle=Frames(zip,c,action,images); if(pack.Idle!=null) break; } if(pack.Idle==null) throw new InvalidDataException(); }
        var names=new HashSet<string>(StringComparer.Ordinal);
        // names.Add runs before the image check, so an action that claims a name and then fails
        // the image check still blocks later actions with that name.
        foreach(var action in c.actions) if(action!=null && !string.IsNullOrWhiteSpace(action.name) && action.name.Length<=200 && action.animations!=null && IsCharacterMotion(action) && names.Add(action.name) && action.animations.Any(animation=>animation!=null && animation.poses!=null && animation.poses.Length<=512 && animation.poses.Any(pose=>HasImage(zip,c,pose)))) pack.Actions.Add(action);
        // Up to 10 distinct ambient names, each with one animation of at most 128 poses that all
        // have images. Lazy art (opt-in, not the quiet action, no border or embed type) is not
        // decoded: it allows up to 64 images of at most 256 px and is stored as null. Other clips
        // allow 24 images and must keep the shared ambient cache within the cap; for example, with
        // cap 96 and 90 cached, 8 new images give 98, so the action is skipped. Wall moves become
        // Climb; plain actions fill Quiet, FavoriteVariation, Surprise or Activities, and other
        // border types stay only in AmbientClips.
        if(m.ambientActions!=null && m.ambientActions.Length<=10) { var ambientImages=new Dictionary<string,BitmapSource>(); foreach(var name in m.ambientActions.Distinct(StringComparer.Ordinal)){ var action=pack.Actions.Find(a=>a.name==name); if(action==null || action.animations.Length!=1) continue; var poses=action.animations[0].poses; if(poses.Length>128 || poses.Any(p=>!HasImage(zip,c,p))) continue; var urls=poses.Select(p=>c.sprites[p.sprite].url).Distinct(StringComparer.Ordinal).ToArray(); int imageCap=m.favoriteVariation==null && m.surpriseAction==null?96:144; bool lazyArt=m.lazyAmbientArt && name!=m.quietAction && string.IsNullOrEmpty(action.borderType) && string.IsNullOrEmpty(action.embedType); List<Frame> ambient=null; if(lazyArt) { if(urls.Length>64 || poses.Any(p=>c.sprites[p.sprite].width>256 || c.sprites[p.sprite].height>256)) continue; } else { if(urls.Length>24 || ambientImages.Count+urls.Count(url=>!ambientImages.ContainsKey(url))>imageCap) continue; ambient=Frames(zip,c,action,ambientImages); if(ambient==null || ambient.Count!=poses.Length) continue; } pack.AmbientClips.Add(action,ambient); if(action.borderType=="Wall" && action.type=="Move") pack.Climb=action; else if(string.IsNullOrEmpty(action.borderType) && string.IsNullOrEmpty(action.embedType)) { if(action.name==m.quietAction && action.type!="Move") pack.Quiet=action; else if(action.name==m.favoriteVariation) pack.FavoriteVariation=action; else if(action.name==m.surpriseAction) pack.Surprise=action; else { pack.Activities.Add(action); if(action.name==m.favoriteAction) pack.Favorite=action; } } } }
        // A quiet action is dropped when there are no activities.
        if(pack.Activities.Count==0) pack.Quiet=null;
        ReadTapMap(pack,m.tapResponses,pack.TapActions); ReadTapMap(pack,m.tapPoseResponses,pack.PoseTaps); return pack; } }
    /// <summary>
    /// A map over 32 entries is ignored as a whole; each entry needs a key of at most 200
    /// characters and an Animate action with one animation of at most 16 poses.
    /// </summary>
    static void ReadTapMap(RolePack pack,Dictionary<string,string> names,Dictionary<string,ActionData> target) {
        if(names==null || names.Count>32) return;
        foreach(var pair in names) {
            var action=pack.Actions.Find(a=>a.name==pair.Value && a.type=="Animate");
            if(pair.Key.Length<=200 && action!=null && action.animations.Length==1 && action.animations[0].poses.Length<=16) target.Add(pair.Key,action);
        }
    }
    /// <summary>
    /// Besides the name filter, only the types Stay, Move, Animate and Embedded pass.
    /// </summary>
    static bool IsCharacterMotion(ActionData action){ return !windowAction.IsMatch(action.name) && !windowAction.IsMatch(action.embedType??"") && (action.type=="Stay" || action.type=="Move" || action.type=="Animate" || action.type=="Embedded"); }
    static bool HasImage(ZipArchive zip,Character c,Pose pose){ Sprite s; return pose!=null && pose.sprite!=null && c.sprites.TryGetValue(pose.sprite,out s) && ValidSprite(s) && zip.GetEntry(s.url)!=null; }
    /// <summary>
    /// Sizes must be 1..8192, and \A..\z make the regex cover the whole url: images/, 64 lowercase
    /// hex digits, .png.
    /// </summary>
    static bool ValidSprite(Sprite s){ return s!=null && s.width>0 && s.height>0 && s.width<=8192 && s.height<=8192 && s.url!=null && Regex.IsMatch(s.url,@"\Aimages/[a-f0-9]{64}\.png\z"); }
    /// <summary>
    /// Uses a fresh cache, so images decoded here are not shared with those decoded in Read.
    /// </summary>
    internal List<Frame> ReadAction(ActionData action) {
        using(var zip=ZipFile.OpenRead(SourcePath)) return Frames(zip,character,action,new Dictionary<string,BitmapSource>());
    }
    static List<Frame> LoadClip(ZipArchive zip,Character c,Manifest m,string key, Dictionary<string, BitmapSource> images){ string action; if(m.controls==null || !m.controls.TryGetValue(key,out action)) return null; return Frames(zip,c,c.actions.FirstOrDefault(a=>a!=null && a.name==action),images); }
    /// <summary>
    /// Returns frames from the first animation that yields at least one; invalid poses are skipped,
    /// and reaching 160 cached images throws. Anchors default to bottom centre and are clamped to
    /// the sprite: a 100x80 sprite with no anchor gives (50,80), and an x of -5 gives 0. Ticks are
    /// clamped to 1..1500.
    /// </summary>
    static List<Frame> Frames(ZipArchive zip,Character c,ActionData a, Dictionary<string, BitmapSource> images){ if(a==null || a.animations==null) return null; foreach(var anim in a.animations){ if(anim==null || anim.poses==null || anim.poses.Length>512) continue; var result=new List<Frame>(); foreach(var p in anim.poses){ Sprite s; if(p==null || p.sprite==null || !c.sprites.TryGetValue(p.sprite,out s) || !ValidSprite(s)) continue; BitmapSource source; if(!images.TryGetValue(s.url,out source)){ if(images.Count>=160) throw new InvalidDataException(); source=Decode(zip.GetEntry(s.url),s); images.Add(s.url,source); } result.Add(new Frame{Image=source,SpriteKey=p.sprite,Width=s.width,Height=s.height,AnchorX=p.anchor==null?s.width/2.0:Math.Min(s.width,Math.Max(0,p.anchor.x)),AnchorY=p.anchor==null?s.height:Math.Min(s.height,Math.Max(0,p.anchor.y)),Step=p.velocity==null?0:Math.Abs(p.velocity.x),VerticalStep=p.velocity==null?0:p.velocity.y,Ticks=Math.Max(1,Math.Min(1500,p.duration))}); } if(result.Count>0) return result; } return null; }
    /// <summary>
    /// Returns null when the preview path is absent or malformed, but throws on an oversized file
    /// or unreadable manifest; a null Sprite skips the size match in Decode.
    /// </summary>
    internal static BitmapSource ReadPreview(string path){ if(new FileInfo(path).Length>MaxBytes) throw new InvalidDataException(); using(var zip=ZipFile.OpenRead(path)){ if(zip.Entries.Count>16000) throw new InvalidDataException(); var m=Json<Manifest>(zip,"manifest.json"); if(m==null || m.preview==null || !Regex.IsMatch(m.preview,@"\Aimages/[a-f0-9]{64}\.png\z")) return null; return Decode(zip.GetEntry(m.preview),null); } }
    /// <summary>
    /// Checks the PNG signature and reads width and height from the IHDR fields at bytes 16 and 20,
    /// which must match the sprite's declared size. The longer side is decoded to at most 256 px:
    /// 512x300 sets width 256, 100x400 sets height 256. OnLoad reads the stream fully before the
    /// using block disposes it, and Freeze makes the image usable from other threads.
    /// </summary>
    static BitmapSource Decode(ZipArchiveEntry entry,Sprite expected){ if(entry==null || entry.Length<24) throw new InvalidDataException(); using(var buffer=BoundedRead(entry,16777216)){ var data=buffer.GetBuffer(); long width=Dimension(data,16), height=Dimension(data,20); if(data[0]!=137 || data[1]!=80 || data[2]!=78 || data[3]!=71 || width<1 || height<1 || width>8192 || height>8192 || expected!=null && (expected.width!=width || expected.height!=height)) throw new InvalidDataException(); var image=new BitmapImage(); image.BeginInit(); image.CacheOption=BitmapCacheOption.OnLoad; if(width>=height) image.DecodePixelWidth=(int)Math.Min(256,width); else image.DecodePixelHeight=(int)Math.Min(256,height); image.StreamSource=buffer; image.EndInit(); image.Freeze(); return image; } }
    /// <summary>
    /// Big-endian 32-bit read; bytes 0,0,1,0 give 256.
    /// </summary>
    static long Dimension(byte[] b,int p){ return ((long)b[p]<<24)+(b[p+1]<<16)+(b[p+2]<<8)+b[p+3]; }
}
}
