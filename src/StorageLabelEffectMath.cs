/*
 * Scales label brightness and widens an icon's alpha mask into a soft halo by repeated box
 * blurring.
 */
using System;
namespace DynamicStorageMaterials;
static class StorageLabelEffectMath{
 /// <summary>
 /// When enabled the result is 1 plus strength/25, with strength clamped to 0..100, so it runs from
 /// 1 to 5. For example, a strength of 50 gives 3.
 /// </summary>
 internal static float Brightness(bool enabled,float strength)=>enabled?1f+StorageViewerState.Clamp(strength,0f,100f)/25f:1f;
 /// <summary>
 /// Runs two rounds of a 9-tap horizontal blur followed by a vertical blur. Taps outside the square
 /// count as zero but the sum is still divided by 9, so edges fade.
 /// </summary>
 internal static byte[] Halo(byte[] alpha,int side){if(alpha==null||side<1||side>128||alpha.Length!=side*side)throw new ArgumentException("Invalid bounded icon mask");float[] a=new float[alpha.Length],b=new float[alpha.Length];for(int i=0;i<alpha.Length;i++)a[i]=alpha[i];for(int pass=0;pass<2;pass++){for(int y=0;y<side;y++)for(int x=0;x<side;x++){float sum=0;for(int k=-4;k<=4;k++){int sx=x+k;if(sx>=0&&sx<side)sum+=a[y*side+sx];}b[y*side+x]=sum/9f;}for(int y=0;y<side;y++)for(int x=0;x<side;x++){float sum=0;for(int k=-4;k<=4;k++){int sy=y+k;if(sy>=0&&sy<side)sum+=b[sy*side+x];}a[y*side+x]=sum/9f;}}var result=new byte[alpha.Length];for(int i=0;i<result.Length;i++)result[i]=(byte)Math.Min(255,Math.Max(0,Math.Round(a[i])));return result;}
}
