/*
 * Holds one immutable revision of farm settings and converts it between typed values, entered text
 * and a versioned byte payload. TryParse builds candidates from strings, Serialize writes the
 * version-7 layout, and Read accepts versions 1 to 7, upgrading older ones only when asked to
 * normalize. IsValid gates what TryParse and Read return and what Serialize writes. TryApply turns
 * a proposal into the next revision: the revision number acts as an optimistic check, and the
 * request id lets a resent request succeed without advancing again.
 */
using System;
using System.IO;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Fenvelor.Farming
{
/// <summary>Immutable revision of configurable farm values.</summary>
internal sealed class FarmSettings
{
    /// <summary>
    /// Serialize always writes this version; Read pairs each older version with its own payload
    /// length.
    /// </summary>
    internal const int SchemaVersion = 7;
    internal const int PopulationLimit = 100;
    /// <summary>
    /// When normalizing, a stored ceiling of 300 is read back as PopulationLimit, since IsValid
    /// accepts no other ceiling.
    /// </summary>
    internal const int FormerPopulationLimit = 300;
    internal const int LoxLimit = 15;

    internal const int MinimumStart = 3;
    /// <summary>
    /// 4-byte version, 8-byte revision, 4-byte radius, three ints, a 16-byte request id and six
    /// ints: 4+8+4+12+16+24 = 68.
    /// </summary>
    internal const int PayloadLength = 68;
    const int LegacyPayloadLength = 36;
    internal readonly long Revision;
    internal readonly float Radius;
    internal readonly int BoarStart, WolfStart, Ceiling, BoarKeep, WolfKeep, LoxStart, LoxKeep, DeerStart, DeerKeep;
    internal readonly Guid LastRequest;

    /// <summary>
    /// This shorter constructor fills in deer start 5 and deer keep 2.
    /// </summary>
    internal FarmSettings(long revision, float radius, int boarStart, int wolfStart, int ceiling,
        Guid lastRequest = default(Guid), int boarKeep = 2, int wolfKeep = 2, int loxStart = 5, int loxKeep = 2)
        : this(revision, radius, boarStart, wolfStart, ceiling, lastRequest, boarKeep, wolfKeep, loxStart, loxKeep, 5, 2) { }

    internal FarmSettings(long revision, float radius, int boarStart, int wolfStart, int ceiling,
        Guid lastRequest, int boarKeep, int wolfKeep, int loxStart, int loxKeep, int deerStart, int deerKeep)
    {
        Revision=revision; Radius=radius; BoarStart=boarStart; WolfStart=wolfStart; Ceiling=ceiling;
        BoarKeep=boarKeep; WolfKeep=wolfKeep; LoxStart=loxStart; LoxKeep=loxKeep; DeerStart=deerStart; DeerKeep=deerKeep; LastRequest=lastRequest;
    }

    /// <summary>
    /// Radius 20, boar and wolf start 12, keeps of 2, and lox and deer at 5 and 2; this combination
    /// passes IsValid.
    /// </summary>
    internal static FarmSettings Defaults()
    {
        return new FarmSettings(0, 20, 12, 12, PopulationLimit, default(Guid), 2, 2, 5, 2);
    }

    internal bool IsValid()
    {
        // Radius must be finite and between 5 and 40, and every start must be strictly greater
        // than its keep. Lox start is capped by LoxLimit rather than the ceiling. Ceiling must
        // equal PopulationLimit exactly, and the keep total must stay below it, which is the
        // condition TrimKeeps restores.
        return Revision>=0 && !float.IsNaN(Radius) && !float.IsInfinity(Radius) && Radius>=5 && Radius<=40 &&
            BoarStart>=MinimumStart && BoarStart<=Ceiling && WolfStart>=MinimumStart && WolfStart<=Ceiling &&
            BoarKeep>=0 && WolfKeep>=0 && BoarStart>BoarKeep && WolfStart>WolfKeep &&
            LoxStart>=3 && LoxStart<=LoxLimit && LoxKeep>=0 && LoxStart>LoxKeep &&
            DeerStart>=3 && DeerStart<=Ceiling && DeerKeep>=0 && DeerStart>DeerKeep &&
            Ceiling==PopulationLimit && KeepTotal<Ceiling;
    }

    internal int KeepTotal=>BoarKeep+WolfKeep+LoxKeep+DeerKeep;

    /// <summary>
    /// Lowers the largest keep by one at a time, taking the first on ties, until the sum is below
    /// the ceiling. For {50,50,2,2} with ceiling 100, the sum 104 drops through {49,50}, {49,49},
    /// {48,49} and {48,48} to {47,48,2,2}, which sums to 99.
    /// </summary>
    internal static void TrimKeeps(int[] keeps,int ceiling)
    {
        while(keeps.Sum()>=ceiling) {
            int idx=0; for(int i=1;i<keeps.Length;i++) if(keeps[i]>keeps[idx]) idx=i;
            // Stops once the largest keep is zero, so a ceiling of zero or less can't loop
            // forever.
            if(keeps[idx]<=0) return; keeps[idx]--;
        }
    }

    internal byte[] Serialize()
    {
        // Refuses to write a payload that Read would later reject.
        if(!IsValid()) throw new InvalidOperationException("Invalid farm settings cannot be saved.");
        using(var memory=new MemoryStream(PayloadLength))
        using(var writer=new BinaryWriter(memory)) {
            writer.Write(SchemaVersion); writer.Write(Revision); writer.Write(Radius);
            writer.Write(BoarStart); writer.Write(WolfStart); writer.Write(Ceiling);
            writer.Write(LastRequest.ToByteArray()); writer.Write(BoarKeep); writer.Write(WolfKeep); writer.Write(LoxStart); writer.Write(LoxKeep); writer.Write(DeerStart); writer.Write(DeerKeep);
            return memory.ToArray();
        }
    }

    internal static bool TryDeserialize(byte[] payload,out FarmSettings settings)
    {
        return Read(payload,out settings,true);
    }

    /// <summary>
    /// With normalizeSaved false, only version 7 is accepted, taken as stored. With it true, older
    /// versions are upgraded and starts and keeps are clamped into range.
    /// </summary>
    internal static bool Read(byte[] payload,out FarmSettings settings,bool normalizeSaved)
    {
        settings=null;
        // Lengths per version: 36 for v1, 52 for v2 and v5, 44 for v3 and v4, 60 for v6, and 68
        // for v7.
        if(payload==null || (payload.Length!=PayloadLength && payload.Length!=60 && payload.Length!=52 && payload.Length!=LegacyPayloadLength && payload.Length!=44)) return false;
        using(var memory=new MemoryStream(payload,false))
        using(var reader=new BinaryReader(memory)) {
            int version=reader.ReadInt32();
            if((version!=1 || payload.Length!=LegacyPayloadLength) && (version!=2 || payload.Length!=52) && (version!=3 || payload.Length!=44) && (version!=4 || payload.Length!=44) && (version!=5 || payload.Length!=52) && (version!=6 || payload.Length!=60) && (version!=7 || payload.Length!=PayloadLength)) return false;
            long revision=reader.ReadInt64();
            float radius=reader.ReadSingle();
            int boarStart=reader.ReadInt32();
            // Versions 1 and 2 carry two extra ints. From version 3 on, the int read into ceiling
            // is the one Serialize wrote as WolfStart, and it becomes the result's WolfStart;
            // storedCeiling holds the real ceiling.
            int wolfStart=version<3?reader.ReadInt32():0;
            int ceiling=reader.ReadInt32();
            int wolfStartStored=version<3?reader.ReadInt32():0;
            if(version<3 && (wolfStart<2 || boarStart<=wolfStart ||
                wolfStartStored<2 || ceiling<=wolfStartStored)) return false;
            int storedCeiling=reader.ReadInt32();
            if(version<7 && !normalizeSaved) return false;
            // Versions below 4 must carry a ceiling of 30 and are lifted to PopulationLimit. Any
            // other stored ceiling later fails IsValid.
            if(version<4) {
                if(!normalizeSaved || storedCeiling!=30) return false;
                storedCeiling=PopulationLimit;
            } else if(normalizeSaved && storedCeiling==FormerPopulationLimit) {
                storedCeiling=PopulationLimit;
            }
            if(boarStart<1 || ceiling<1) return false;
            // Clamped to between MinimumStart and the ceiling: a stored boar start of 150 becomes
            // 100, and 1 becomes 3.
            int normalizedBoar=normalizeSaved ? Math.Max(MinimumStart,Math.Min(boarStart,storedCeiling)) : boarStart;
            int normalizedCeiling=normalizeSaved ? Math.Max(MinimumStart,Math.Min(ceiling,storedCeiling)) : ceiling;
            // Version 1 payloads have no request id.
            Guid lastRequest=version==1 ? Guid.Empty : new Guid(reader.ReadBytes(16));
            // Fields missing from older versions take the same defaults as the constructors.
            int boarKeep=version>=5 ? reader.ReadInt32() : 2;
            int wolfKeep=version>=5 ? reader.ReadInt32() : 2;
            int loxStart=version>=6 ? reader.ReadInt32() : 5;
            int loxKeep=version>=6 ? reader.ReadInt32() : 2;
            int deerStart=version>=7 ? reader.ReadInt32() : 5;
            int deerKeep=version>=7 ? reader.ReadInt32() : 2;
            // Each keep is lowered below its start, and TrimKeeps then brings the total under the
            // ceiling; lox start is left as read.
            if(normalizeSaved) {
                deerStart=Math.Max(3,Math.Min(deerStart,storedCeiling));
                boarKeep=Math.Min(boarKeep,normalizedBoar-1); wolfKeep=Math.Min(wolfKeep,normalizedCeiling-1); deerKeep=Math.Min(deerKeep,deerStart-1);
                int[] keeps={boarKeep,wolfKeep,loxKeep,deerKeep};
                TrimKeeps(keeps,storedCeiling);
                boarKeep=keeps[0]; wolfKeep=keeps[1]; loxKeep=keeps[2]; deerKeep=keeps[3];
            }
            var result=new FarmSettings(revision,radius,normalizedBoar,normalizedCeiling,storedCeiling,lastRequest,
                boarKeep,wolfKeep,loxStart,loxKeep,deerStart,deerKeep);
            if(!result.IsValid()) return false;
            settings=result;
            return true;
        }
    }

    /// <summary>
    /// Ignores Revision and LastRequest, so TryApply's retry check compares only the settings
    /// themselves.
    /// </summary>
    internal bool SameValues(FarmSettings other)
    {
        return other!=null && Radius==other.Radius && BoarStart==other.BoarStart && WolfStart==other.WolfStart &&
            Ceiling==other.Ceiling && BoarKeep==other.BoarKeep && WolfKeep==other.WolfKeep && LoxStart==other.LoxStart && LoxKeep==other.LoxKeep && DeerStart==other.DeerStart && DeerKeep==other.DeerKeep;
    }

    internal static bool TryParse(long revision,string radius,string boarStart,string wolfStart,out FarmSettings settings)
    {
        settings=null;
        float r; int boar,wolf;
        // Only a sign and a decimal point are allowed, in invariant culture, so "12,5" or "1e1"
        // fails to parse.
        if(!float.TryParse(radius,NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out r) ||
            !int.TryParse(boarStart,NumberStyles.Integer,CultureInfo.InvariantCulture,out boar) ||
            !int.TryParse(wolfStart,NumberStyles.Integer,CultureInfo.InvariantCulture,out wolf)) return false;
        // Fields not supplied take the constructor defaults before validation.
        var value=new FarmSettings(revision,r,boar,wolf,PopulationLimit);
        if(!value.IsValid()) return false;
        settings=value; return true;
    }

    internal static bool TryParse(long revision,string radius,string boarStart,string wolfStart,
        string boarKeep,string wolfKeep,out FarmSettings settings)
    {
        settings=null; FarmSettings basic; int boar,wolf;
        // Each wider overload first runs the narrower one, so its leading fields must also pass
        // IsValid with default values for the fields it adds.
        if(!TryParse(revision,radius,boarStart,wolfStart,out basic) ||
            !int.TryParse(boarKeep,NumberStyles.Integer,CultureInfo.InvariantCulture,out boar) ||
            !int.TryParse(wolfKeep,NumberStyles.Integer,CultureInfo.InvariantCulture,out wolf)) return false;
        var value=new FarmSettings(revision,basic.Radius,basic.BoarStart,basic.WolfStart,PopulationLimit,
            Guid.Empty,boar,wolf,5,2);
        if(!value.IsValid()) return false;
        settings=value; return true;
    }

    internal static bool TryParse(long revision,string radius,string boarStart,string wolfStart,
        string boarKeep,string wolfKeep,string loxStart,string loxKeep,out FarmSettings settings)
    {
        settings=null; FarmSettings basic; int lstart,lkeep;
        if(!TryParse(revision,radius,boarStart,wolfStart,boarKeep,wolfKeep,out basic) ||
            !int.TryParse(loxStart,out lstart) || !int.TryParse(loxKeep,out lkeep)) return false;
        var value=new FarmSettings(revision,basic.Radius,basic.BoarStart,basic.WolfStart,PopulationLimit,
            Guid.Empty,basic.BoarKeep,basic.WolfKeep,lstart,lkeep);
        if(!value.IsValid()) return false;
        settings=value; return true;
    }

    internal static bool TryParse(long revision,string radius,string boarStart,string wolfStart,
        string boarKeep,string wolfKeep,string loxStart,string loxKeep,string deerStart,string deerKeep,out FarmSettings settings)
    {
        settings=null; FarmSettings basic; int dstart,dkeep;
        if(!TryParse(revision,radius,boarStart,wolfStart,boarKeep,wolfKeep,loxStart,loxKeep,out basic) ||
            !int.TryParse(deerStart,out dstart) || !int.TryParse(deerKeep,out dkeep)) return false;
        var value=new FarmSettings(revision,basic.Radius,basic.BoarStart,basic.WolfStart,PopulationLimit,
            Guid.Empty,basic.BoarKeep,basic.WolfKeep,basic.LoxStart,basic.LoxKeep,dstart,dkeep);
        if(!value.IsValid()) return false;
        settings=value; return true;
    }

    internal static bool TryApply(FarmSettings current,FarmSettings proposed,Guid request,out FarmSettings result)
    {
        result=current;
        // Proposals must arrive without a request id; this method stamps it.
        if(current==null || proposed==null || !current.IsValid() || !proposed.IsValid() || request==Guid.Empty ||
            proposed.LastRequest!=Guid.Empty) return false;
        // A resend of an applied request succeeds and leaves result as current. For example, after
        // proposal revision 4 with request R produced revision 5, resending it finds LastRequest
        // R, 5 = 4+1 and equal values.
        if(current.LastRequest==request)
            return proposed.Revision<long.MaxValue && current.Revision==proposed.Revision+1 && current.SameValues(proposed);
        // A proposal must be based on the current revision, and the revision can't go past
        // long.MaxValue.
        if(current.Revision!=proposed.Revision || current.Revision==long.MaxValue) return false;
        result=new FarmSettings(current.Revision+1,proposed.Radius,proposed.BoarStart,proposed.WolfStart,
            proposed.Ceiling,request,proposed.BoarKeep,proposed.WolfKeep,proposed.LoxStart,proposed.LoxKeep,proposed.DeerStart,proposed.DeerKeep);
        return true;
    }
}
}
