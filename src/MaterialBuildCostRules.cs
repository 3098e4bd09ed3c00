/*
 * Maps a construction cost preset to resource requirements and turns such lists into a checked
 * text record. Encode writes a fixed header value, format version 1, a count and each validated
 * resource with BinaryWriter, appends the SHA-256 of that body and returns Base64. Decode reverses
 * those steps, rejecting any record whose size, hash, header, count, flag or trailing length is
 * off, and reports the reason instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace DynamicStorageMaterials {
internal static class MaterialBuildCostRules {
    internal static readonly string[] Choices={"Free","Current","Iron","Black metal"};
    internal static bool Known(string value){return Array.IndexOf(Choices,value)>=0;}
    internal static Resource[] Recipe(string value){
        if(!Known(value))throw new ArgumentException("Unknown construction cost preset.");
        if(value=="Free")return new Resource[0];
        // Current falls to Bronze; every non-free preset costs 10 FineWood plus 2 of the metal,
        // both refunded.
        var metal=value=="Iron"?"Iron":value=="Black metal"?"BlackMetal":"Bronze";
        return new[]{new Resource{Prefab="FineWood",Amount=10,Recover=true},new Resource{Prefab=metal,Amount=2,Recover=true}};
    }
    internal sealed class Resource{internal string Prefab;internal int Amount;internal int PerLevel;internal bool Recover;}
    /// <summary>
    /// Shared by Encode and Decode so both enforce the same bounds: a prefab name of 1 to 256
    /// characters and no negative amounts.
    /// </summary>
    static void Validate(Resource value){if(value==null||string.IsNullOrEmpty(value.Prefab)||value.Prefab.Length>256||value.Amount<0||value.PerLevel<0)throw new InvalidDataException("Invalid construction requirement.");}
    internal static string Encode(Resource[] resources){
        if(resources==null||resources.Length>32)throw new InvalidDataException("Invalid construction requirement count.");
        using(var body=new MemoryStream())using(var w=new BinaryWriter(body,Encoding.UTF8)){
            w.Write(0x44534d43);w.Write(1);w.Write(resources.Length);
            foreach(var r in resources){Validate(r);w.Write(r.Prefab);w.Write(r.Amount);w.Write(r.PerLevel);w.Write(r.Recover);}
            // The 16352-byte body limit keeps body plus the 32-byte hash within the 16384 bytes
            // Decode accepts.
            w.Flush();if(body.Length>16352)throw new InvalidDataException("Construction recipe record too large.");byte[] payload=body.ToArray();
            var wire=new byte[payload.Length+32];Buffer.BlockCopy(payload,0,wire,0,payload.Length);
            using(var sha=SHA256.Create())Buffer.BlockCopy(sha.ComputeHash(payload),0,wire,payload.Length,32);return Convert.ToBase64String(wire);
        }
    }
    internal static bool Decode(string encoded,out Resource[] resources,out string reason){
        resources=null;reason="";
        try{
            if(string.IsNullOrEmpty(encoded)||encoded.Length>22000)throw new InvalidDataException("Missing or oversized construction recipe record.");
            // 44 bytes is the smallest record: three 4-byte header integers plus the hash, with
            // zero resources. 22000 characters covers the Base64 of 16384 bytes, which is 21848.
            byte[] wire=Convert.FromBase64String(encoded);if(wire.Length<44||wire.Length>16384)throw new InvalidDataException("Invalid construction recipe size.");
            int bodyLength=wire.Length-32;int diff=0;
            using(var sha=SHA256.Create()){
                // Differences are OR-ed over all 32 bytes, so any mismatch leaves diff non-zero.
                var hash=sha.ComputeHash(wire,0,bodyLength);for(int i=0;i<32;i++)diff|=wire[bodyLength+i]^hash[i];
            }
            if(diff!=0)throw new InvalidDataException("Construction recipe integrity check failed.");
            using(var body=new MemoryStream(wire,0,bodyLength))using(var rr=new BinaryReader(body,Encoding.UTF8)){
                if(body.Length>16384||rr.ReadInt32()!=0x44534d43||rr.ReadInt32()!=1)throw new InvalidDataException("Unsupported construction recipe record.");
                int count=rr.ReadInt32();if(count<0||count>32)throw new InvalidDataException("Invalid construction requirement count.");
                var loaded=new Resource[count];
                for(int i=0;i<count;i++){
                    var r=new Resource{Prefab=rr.ReadString(),Amount=rr.ReadInt32(),PerLevel=rr.ReadInt32()};
                    // BinaryWriter stores a bool as one byte, so only 0 or 1 is accepted.
                    byte recover=rr.ReadByte();if(recover>1)throw new InvalidDataException("Invalid construction refund flag.");r.Recover=recover==1;Validate(r);loaded[i]=r;
                }
                // Bytes left after the declared count make the record invalid.
                if(body.Position!=body.Length)throw new InvalidDataException("Trailing construction recipe data.");
                resources=loaded;return true;
            }
        }catch(Exception ex){reason=ex.Message;return false;}
    }
}
}
