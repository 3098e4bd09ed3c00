/*
 * Decides how many of each Boss Rewards member count as stored and whether a named stage should be
 * visible; any other group gets empty counts and no visible stages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace DynamicStorageMaterials {
internal static class MaterialBossDisplayRules {
    internal static bool IsGroup(string group){return group=="Boss Rewards";}
    internal static int Limit(string group){return group=="Boss Rewards"?3:0;}
    internal static Dictionary<string,int> Count<T>(string group,IEnumerable<T> items,Func<T,string> id,Func<T,int> amount){
        var counts=new Dictionary<string,int>(StringComparer.Ordinal);if(!IsGroup(group)||items==null)return counts;
        var members=MaterialExpansionCatalog.Members(group);int limit=group=="Boss Rewards"?1:Limit(group);
        foreach(var item in items){var key=id(item);int requested=amount(item);
            // For Boss Rewards the limit is 1, so each member counts once: stacks of 5 and 3 of
            // one id give 0+min(5,1)=1, then 1+min(3,0)=1.
            if(requested>0&&members.Contains(key,StringComparer.Ordinal)){int current;counts.TryGetValue(key,out current);counts[key]=current+Math.Min(requested,limit-current);}}
        return counts;
    }
    internal static string Stage(string id,int copy){return "DSM_Boss_"+id+"_"+copy;}
    internal static bool Visible(string group,string stage,IDictionary<string,int> counts,bool observed){
        if(!observed||!IsGroup(group)||counts==null||stage==null)return false;
        foreach(var id in MaterialExpansionCatalog.Members(group)){
            var prefix="DSM_Boss_"+id+"_";int copy;
            // The first member whose prefix and numeric suffix match decides; copies 0 to 2 all
            // show once that member's count is positive.
            if(stage.StartsWith(prefix,StringComparison.Ordinal)&&int.TryParse(stage.Substring(prefix.Length),out copy)){int count;return copy>=0&&copy<Limit(group)&&counts.TryGetValue(id,out count)&&count>0&&(group=="Boss Rewards"||copy<count);}
        }
        return false;
    }
}
}
