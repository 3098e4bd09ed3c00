/*
 * Supplies the built-in mini-pile placement for each Boss Rewards member. Each row holds X, Y, Z,
 * layout scale, width, depth, heading and model scale in that order, leaving pitch, yaw, roll,
 * variation and reverse at zero. Any other id throws ArgumentException, so callers must pass only
 * ids listed here.
 */
using System;
namespace DynamicStorageMaterials {
internal static class MaterialBossMiniDefaults {
    internal static MaterialBossMiniTuning Capture(string id){
        float[] v;
        switch(id){case "HardAntler":v=new float[]{.65f,0,-.64f,1.52f,1,1,-120,1.62f};break;case "DragonTear":v=new float[]{.15f,-.03f,-.19f,1.94f,1,1,-120,1.52f};break;case "YagluthDrop":v=new float[]{.54f,-.03f,-.22f,1.18f,1,1,-63,.94f};break;case "QueenDrop":v=new float[]{-.23f,0,-.07f,1.03f,4,1,-6,1.65f};break;case "FaderDrop":v=new float[]{-.22f,0,-.10f,1.42f,1,1,156,1.75f};break;case "FrozenKingDrop":v=new float[]{-.23f,0,.31f,1,1,1,-144,2.24f};break;case "CrownJewel":v=new float[]{.02f,0,-.43f,1.36f,1.46f,.87f,-30,1.49f};break;case "WitheredBone":v=new float[]{-.40f,0,-.09f,.84f,1,1,0,2.20f};break;case "DragonEgg":v=new float[]{-.40f,-.03f,-.63f,.97f,1.29f,1,-180,1.39f};break;case "GoblinTotem":v=new float[]{.63f,0,-.62f,1.42f,1,1.75f,-114,1.13f};break;default:throw new ArgumentException("Unknown boss mini-pile","id");}
        return new MaterialBossMiniTuning{X=v[0],Y=v[1],Z=v[2],LayoutScale=v[3],Width=v[4],Depth=v[5],Heading=v[6],ModelScale=v[7]};
    }
}
}
