/*
 * Computes, without Unity types, how many log-like models a storage display holds and where each
 * sits, plus deterministic angle, sink and shift jitter drawn from MaterialFabricStackMath. Count
 * and Slot both go through Across and Rows, so a deposit is sized with the same clamps as the
 * slots rendered. Barrel uses a centre and two hexagonal rings, Crate a 4 by 4 grid, and Pile
 * either a triangular stack losing one piece per row or, for crossed items, layers built from
 * fixed sections.
 */
using System;

namespace DynamicStorageMaterials;

/// <summary>Unity-independent member layout, so deposits and render settling agree.</summary>
internal static class MaterialLogLayoutMath
{
    /// <summary>
    /// Hard caps on pieces per row, rows, and total models.
    /// </summary>
    internal const int MaximumAcross=20;
    internal const int MaximumRows=12;
    internal const int MaximumModels=512;

    internal static bool LooseBranches(string item, string style) => item=="BarkaBranch"&&style=="Pile";
    internal static bool UprightLogs(string style) => style=="Barrel"||style=="Crate";

    /// <summary>Finewood faces standing logs independently; zero is deliberate parquet.</summary>
    internal static float FinewoodFaceFlip(string item,string style,int index,float chance)
        => item=="FineWood"&&style=="Pile"&&(chance>=100f||chance>0f&&MaterialFabricStackMath.Unit(item,index,21)*100f<chance)?180f:0f;

    internal static bool NativeRoundLog(string item,string style)
        => style!="Barrel"&&(item=="Wood"||item=="Blackwood"||item=="Frostwood");

    internal static float DefaultSpacing(string item) => item=="ElderBark"?1.2f:1f;
    internal static float DefaultTwist(string item) => item=="YggdrasilWood"?50f:item=="ElderBark"?0.1f:0f;
    internal static bool SidewaysBark(string item,string style) => item=="ElderBark"&&style=="Crate";
    internal static float DefaultStagger(string item) => item=="ElderBark"?20f:0f;

    /// <summary>Cross-axis layers for item types that are splayed in the native crib.</summary>
    internal static bool Cross(string item) => item=="FineWood"||item=="ElderBark";
    internal static int SectionSize(string item) => item=="FineWood"?4:item=="ElderBark"?2:1;
    internal static int DefaultAcross(string item)
        => item=="ElderBark"?2:item=="BarkaBranch"?3:item=="RoundLog"||item=="FineWood"?4:5;
    internal static int DefaultRows(string item)
        => item=="ElderBark"?9:item=="Wood"||item=="RoundLog"||item=="Blackwood"||item=="Frostwood"||
            item=="BarkaBranch"||item=="YggdrasilWood"?3:5;

    /// <summary>
    /// Clamps any model limit into 1..512.
    /// </summary>
    internal static int Limit(int requested) => Math.Max(1,Math.Min(MaximumModels,requested));
    /// <summary>
    /// Zero or negative requests take the item default, then clamp to 1..20. Crossed items round
    /// down to whole sections and to the limit, but never below one section: FineWood asking for 10
    /// gives 8, or 4 with a limit of 6.
    /// </summary>
    internal static int Across(string item,int requested,int limit=MaximumModels)
    {
        int value=Math.Max(1,Math.Min(MaximumAcross,requested<=0?DefaultAcross(item):requested));
        if(Cross(item))
        {
            int unitSize=SectionSize(item);
            return Math.Max(unitSize,Math.Min(value/unitSize*unitSize,Limit(limit)/unitSize*unitSize));
        }
        while(value>1&&value>Limit(limit)) value--;
        return value;
    }

    /// <summary>
    /// FineWood across 8 gives 2 sections of 4. Uncrossed items count as one section.
    /// </summary>
    internal static int Sections(string item,int across)
        => Cross(item)?Across(item,across,MaximumModels)/SectionSize(item):1;

    /// <summary>
    /// Crossed items fill whole layers, so rows are the limit over across, capped at 12. A triangle
    /// of r rows and width a holds r*(2a-r+1)/2 models. Rows start at min(12, a), because a further
    /// row would be empty, and drop until that total fits the limit.
    /// </summary>
    internal static int MaxRows(string item,int across,int limit=MaximumModels)
    {
        across=Across(item,across,limit);
        if(Cross(item)) return Math.Max(1,Math.Min(MaximumRows,Limit(limit)/across));
        int rows=Math.Min(MaximumRows,across);
        while(rows>1&&rows*(2*across-rows+1)/2>Limit(limit)) rows--;
        return rows;
    }

    internal static int Rows(string item,int across,int requested,int limit=MaximumModels)
        => Math.Max(1,Math.Min(MaxRows(item,across,limit),requested<=0?DefaultRows(item):requested));

    /// <summary>
    /// Barrel and Crate counts are fixed and ignore requests. Wood defaults to across 5 and rows 3,
    /// giving 5+4+3 = 12. Crossed items multiply across by rows, capped at the limit.
    /// </summary>
    internal static int Count(string item,string style,int requestedAcross=0,int requestedRows=0,int limit=MaximumModels)
    {
        if(style=="Barrel") return 19;
        if(style=="Crate") return 16;
        int across=Across(item,requestedAcross,limit);
        int rows=Rows(item,across,requestedRows,limit);
        return Cross(item)?Math.Min(Limit(limit),across*rows):rows*(2*across-rows+1)/2;
    }

    /// <summary>Repeat the bottom two poses upward; the outer third's native index four is a dead end.</summary>
    internal static int NativePoseIndex(int row,int within) => Math.Min(row,row%2==0?4:3)*4+within;
    /// <summary>
    /// Rows below 5 add nothing, rows 5 and 6 add one pair, and row 7 adds two.
    /// </summary>
    internal static int NativeExtraPairs(int row) => row<5?0:(row-3)/2;

    /// <summary>Zero is centre-first. Even section counts never leave two pairs floating in their middle.</summary>
    internal static float SectionOffset(int chunk,int sections,float width)
        => (MaterialResourceLayoutMath.CentreFirst(chunk,sections)-(sections-1)*0.5f)*width;

    /// <summary>Keep section ends aligned to the shared bearer span on painted styles.</summary>
    internal static float JoinedAcross(float nativeX,float rowMin,float rowMax,float sectionWidth,int sections)
    {
        float nativeWidth=rowMax-rowMin;
        // With one section, or a native span under 0.001, x is kept. Otherwise x is recentred on
        // the row middle and scaled so the span fills 0.75 of a section: span -1..1, x 0.5 and
        // section width 2 give 0.375.
        if(sections<=1||nativeWidth<0.001f) return nativeX;
        return (nativeX-(rowMin+rowMax)*0.5f)*(sectionWidth*0.75f/nativeWidth);
    }

    /// <summary>Planar native pieces caught by the mesh's open rim, not along their side.</summary>
    internal static bool FlatCap(float axialNormal,float along,float length)
        => Math.Abs(axialNormal)>0.995f&&Math.Abs(along)>length*0.4f;

    /// <summary>Preserve the side map's continuous angle instead of squeezing a finite slice.</summary>
    internal static float MatchedCapUv(float value,float sourceMin,float sourceMax,float targetMin,float targetMax)
        => targetMin+(value-sourceMin)/Math.Max(0.000001f,sourceMax-sourceMin)*(targetMax-targetMin);

    /// <summary>One concave seam per four fixed sections; 3 and 7 invert the first pair deliberately.</summary>
    internal static float FinewoodRoll(int index)
        => (index%4==0?-150f:index%4==1?150f:index%4==2?-145f:145f);

    /// <summary>Shift whole stacked cells aside to expose takes without rotating the joiner crib.</summary>
    internal static float Twist(string id,int index,float percent)
        => MaterialFabricStackMath.Signed(id,index,41)*Math.Max(0f,Math.Min(100f,percent))*1.8f;

    /// <summary>
    /// Percent is clamped to 0..100. At 100 the offset is 0.12 of the length per unit of the signed
    /// roll.
    /// </summary>
    internal static float Stagger(string id,int index,float percent,float length)
        => MaterialFabricStackMath.Signed(id,index,42)*Math.Max(0f,Math.Min(100f,percent))*0.0012f*length;

    internal static bool NaturalContainer(string item,string style)
        => (item=="Wood"||item=="RoundLog"||item=="Blackwood"||item=="Frostwood")&&
            (style=="Barrel"||style=="Crate");

    /// <summary>Four deterministic surface choices each for tilt and rotation; painted styles stay exact.</summary>
    internal static float ContainerAngle(string item,string style,int index,int axis)
        => NaturalContainer(item,style)?MaterialFabricStackMath.Signed(item,index,91+axis)*(axis==1?7f:3f):0f;

    internal static bool NaturalHeight(string item,string style)
        => NaturalContainer(item,style)||item=="FineWood"&&style=="Barrel";

    /// <summary>Timber heads press slightly into each other; the isolated barrel centre stays high.</summary>
    internal static float ContainerSink(string item,string style,int index,float height)
        => NaturalHeight(item,style)?(MaterialFabricStackMath.Signed(item,index,94)+1f)*0.06f*Math.Max(0f,height):0f;

    /// <summary>Centre movement from the measured source diameter; axis 1 belongs to rolling cylinders.</summary>
    internal static float ContainerShift(string item,string style,int index,int axis,float diameter)
        => NaturalContainer(item,style)?MaterialFabricStackMath.Signed(item,index,95+axis)*0.015f*Math.Max(0f,diameter):0f;

    /// <summary>Upright tops meet at the original barrel's rim, not the 75%-scaled footprint.</summary>
    internal static float Unit(string style,float longest)
        => style=="Pile"?1f:(style=="Barrel"?0.72f:0.85f)/Math.Max(0.001f,longest);

    internal static ResourceSlot Slot(string item,string style,int index,float width,float height,float depth,
        int requestedAcross=0,int requestedRows=0,int limit=MaximumModels)
    {
        int count=Count(item,style,requestedAcross,requestedRows,limit);
        // The index must fit the same Count the deposit uses. Dimensions are floored at 0.001 so
        // zero sizes still give nonzero spacing.
        if(index<0||index>=count) throw new ArgumentOutOfRangeException(nameof(index));
        width=Math.Max(0.001f,width); height=Math.Max(0.001f,height); depth=Math.Max(0.001f,depth);
        if(style=="Barrel")
        {
            if(index==0) return new(0f,0f,0f,0f);
            // Rings hold 6, 12, and so on; subtracting full rings gives the ring and the position
            // within it. Index 7 passes the first ring's 6, giving ring 2, position 0. Even rings
            // shift half a step, so that slot sits at 15 degrees, twice the larger footprint out.
            int ring=1,first=index-1;
            while(first>=6*ring) { first-=6*ring; ring++; }
            double angle=first*Math.PI*2/(6*ring)+(ring%2==0?Math.PI/(6*ring):0d);
            float distance=Math.Max(width,depth)*ring;
            return new((float)Math.Cos(angle)*distance,0f,(float)Math.Sin(angle)*distance,
                (float)(angle*180/Math.PI));
        }
        if(style=="Crate")
        {
            // A 4 by 4 grid pitched at 0.95 of the larger footprint. index%4 picks the column and
            // index/4 the row, each ordered centre-first and centred by subtracting 1.5.
            float pitch=Math.Max(width,depth)*0.95f;
            return new((MaterialResourceLayoutMath.CentreFirst(index%4,4)-1.5f)*pitch,0f,
                (MaterialResourceLayoutMath.CentreFirst(index/4,4)-1.5f)*pitch,0f);
        }
        int across=Across(item,requestedAcross,limit);
        if(style=="Pile"&&Cross(item))
        {
            // Each layer holds across pieces split into sections. Even layers lie along x, spread
            // over the section width when there are several sections, while odd layers turn 90
            // degrees and spread along z by one tile. FineWood across 8, index 9, is layer 1,
            // section 0, second piece.
            int unit=SectionSize(item),sections=Sections(item,across),layer=index/across;
            int chunk=index%across/unit,inChunk=index%unit;
            float tile=width*(item=="FineWood"?0.85f:0.95f);
            // A section is at least as wide as a piece is deep, so crossing layers span it.
            float sectionWidth=Math.Max(depth,width+(unit-1)*tile);
            float sectionOffset=SectionOffset(chunk,sections,sectionWidth);
            float secondOffset=(MaterialResourceLayoutMath.CentreFirst(inChunk,unit)-(unit-1)*0.5f)*
                (layer%2==0&&sections>1?sectionWidth/unit:tile);
            // FineWood layers nest tighter, rising 0.62 of a height against 0.95.
            float nativeHeight=layer*height*(item=="FineWood"?0.62f:0.95f);
            return layer%2==0?new(sectionOffset+secondOffset,nativeHeight,0f,0f):
                new(sectionOffset,nativeHeight,secondOffset,90f);
        }
        int remaining=index,row=0;
        // Each row holds one fewer piece, matching Count's triangle. With across 5, index 7 passes
        // the first row of 5 and lands in row 1 at position 2 of 4.
        while(remaining>=across) { remaining-=across; row++; if(style!="Crate") across--; }
        if(LooseBranches(item,style))
        {
            // BarkaBranch piles pack at 0.42 of width and height, alternate -24 and 24 degrees per
            // row plus a signed 14-degree roll, and shift slightly fore and aft.
            float lateral=(MaterialResourceLayoutMath.CentreFirst(remaining,across)-(across-1)*0.5f)*width*0.42f;
            float fore=MaterialFabricStackMath.Signed(item,index,71)*depth*0.08f;
            float angle=(row%2==0?-24f:24f)+MaterialFabricStackMath.Signed(item,index,72)*14f;
            return new(lateral,row*height*0.42f,fore,angle);
        }
        // Plain rows are spaced at 0.91 of the width and rise by 0.75 of the height.
        return new((MaterialResourceLayoutMath.CentreFirst(remaining,across)-(across-1)*0.5f)*width*0.91f,
            row*height*(style=="Crate"?0.91f:0.75f),0f,0f);
    }
}
