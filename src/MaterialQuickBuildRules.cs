/*
 * Pure rules behind quick storage build, kept free of game types so they work on any reference
 * type. First picks the hotbar stack, Ready combines the readiness checks, and Transfer moves one
 * item between two lists and rolls the move back on any failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace DynamicStorageMaterials{internal static class MaterialQuickBuildRules{internal static T First<T>(IEnumerable<T> items,Func<T,int>x,Func<T,int>y,Func<T,bool>supported)where T:class{T[] stacks=items.ToArray();
// Slots 0 to 4 of row 0 are scanned left to right; a slot holding several items or an unsupported
// one is skipped.
for(int slot=0;slot<5;slot++){T[] found=stacks.Where(item=>item!=null&&x(item)==slot&&y(item)==0).ToArray();
if(found.Length==1&&supported(found[0]))return found[0];}return null;}
internal static bool Ready(bool local,bool alive,bool owner,bool loaded,bool empty,bool untouched,bool supported){return local&alive&owner&loaded&empty&untouched&supported;}
internal static bool Transfer<T>(IList<T> source,IList<T> destination,T item,Func<bool> allowed,Action seat,Action restoreSeat,Action publishDestination,Action publishSource,out string error)where T:class{error="";
// The item must appear exactly once in a different, empty destination; otherwise nothing changes
// and error stays empty.
if(ReferenceEquals(source,destination)||destination.Count!=0||source.Count(i=>ReferenceEquals(i,item))!=1||!allowed())return false;
int index=source.IndexOf(item);
Func<bool> settled=()=>!source.Any(i=>ReferenceEquals(i,item))&&destination.Count==1&&ReferenceEquals(destination[0],item);
// The ledger is checked after the move and again after both publishes; a mismatch throws into the
// rollback.
try{seat();destination.Add(item);source.RemoveAt(index);if(!settled())throw new InvalidOperationException("Transfer ledger changed");
publishDestination();publishSource();if(!settled())throw new InvalidOperationException("Published transfer ledger changed");return true;}
catch(Exception e){for(int k=destination.Count-1;k>=0;k--)if(ReferenceEquals(destination[k],item))destination.RemoveAt(k);
// The item returns to its old index, clamped to the list size: removing b from [a,b,c] and rolling
// back reinserts it at 1, giving [a,b,c].
if(!source.Any(i=>ReferenceEquals(i,item)))source.Insert(Math.Min(index,source.Count),item);restoreSeat();error=e.GetBaseException().Message;
try{publishDestination();}catch(Exception f){error+="; destination rollback save: "+f.GetBaseException().Message;}
try{publishSource();}catch(Exception f){error+="; player rollback save: "+f.GetBaseException().Message;}
return false;}}}}
