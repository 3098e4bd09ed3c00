/*
 * Decides whether a storage piece may be removed. Loading wins first, then unprotected contents
 * are normal; protected contents count as empty only when both the live inventory and the saved
 * data are empty, otherwise force decides.
 */
namespace DynamicStorageMaterials{internal static class MaterialRemovalPolicy{internal enum Decision{Normal,ConfirmedEmpty,Blocked,Loading,Forced}internal static bool SavedEmpty(byte[] bytes,string legacy){return string.IsNullOrEmpty(legacy)&&(bytes==null||bytes.Length==0||(bytes.Length==6&&(bytes[0]==108||bytes[0]==109)&&bytes[1]==0&&bytes[2]==0&&bytes[3]==0&&bytes[4]==0&&bytes[5]==0));}
internal static Decision Evaluate(bool protectedContents,bool loading,bool liveEmpty,bool savedEmpty,bool force){
if(loading)return Decision.Loading;if(!protectedContents)return Decision.Normal;
if(liveEmpty&&savedEmpty)return Decision.ConfirmedEmpty;
return force?Decision.Forced:Decision.Blocked;}}}
