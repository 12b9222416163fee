/*
 * Loads this mod's settings, logs them, and registers its content from an asset bundle that sits
 * beside the plugin DLL. It then applies every Harmony patch in the assembly. In Awake, the steps
 * run in a fixed order: logger, config, network-behaviour initialisation, bundle and content,
 * patches. Alongside this, HoldPoses holds a fixed grip for each gun, and HandPoser uses it.
 * HandPoser finds an arm's bones by name under a shoulder transform, then bends that arm with
 * two-bone IK so the hand lands at the grip's gun-relative position, and copies in the palm and
 * finger rotations.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using TalmeNix.Configuration;
using UnityEngine;

namespace TalmeNix;

/// <summary>Per-gun hold poses: the right and the left hand's placement relative to the gun, each with
/// its palm rotation and the local rotations of the ten finger segments.</summary>
public static class HoldPoses
{
    /// <summary>
    /// Keyed by gun name, each entry builds a GunHold from two HandPose values, right hand first.
    /// Each HandPose is a gun-local position, a gun-local palm rotation and ten finger rotations.
    /// Apply assigns finger rotation i to Arm.fingers[i], so each array must follow that order
    /// (finger1 base, finger1 .001, finger2 base, ...). Each array also needs at least ten entries
    /// wherever the rig has those bones. A duplicate key here makes the collection initializer's
    /// Add throw when the class is first used.
    /// </summary>
    public static readonly Dictionary<string, GunHold> ByGun =
        new()
        {
            {
                "M1911",
                new(
                    new(
                        new(-0.00062237383f, -0.011272674f, -0.1404229f),
                        new(-0.67970735f, -0.55041623f, -0.3767678f, -0.30510056f),
                        new Quaternion[]
                        {
                            new Quaternion(-0.3138536f, 0.5820443f, -0.71116817f, 0.23866323f),
                            new Quaternion(-0.4842483f, 0.08963167f, 0.3420239f, 0.8003058f),
                            new Quaternion(-0.26352528f, 0.66943496f, -0.35617045f, 0.59628344f),
                            new Quaternion(0.03263987f, -0.050803475f, -0.30741313f, 0.9496583f),
                            new Quaternion(-0.17301111f, 0.6856106f, -0.24080378f, 0.66484505f),
                            new Quaternion(-0.0488885f, 0.024812255f, -0.7672014f, 0.639059f),
                            new Quaternion(-0.18900844f, 0.6813784f, -0.18536778f, 0.68237674f),
                            new Quaternion(-0.063927166f, 0.039102867f, -0.80105627f, 0.5938798f),
                            new Quaternion(-0.42607796f, 0.5643187f, -0.4072805f, 0.578035f),
                            new Quaternion(-0.0801396f, 0.082717225f, -0.9121286f, 0.39339152f)
                        }
                    ),
                    new(
                        new(-0.076021254f, -0.119810544f, -0.05379917f),
                        new(-0.54683554f, -0.44829798f, 0.44829792f, -0.5468356f),
                        new Quaternion[]
                        {
                            new Quaternion(-0.28267854f, -0.64814466f, 0.60249734f, 0.37013277f),
                            new Quaternion(-0.13796896f, -0.16483037f, 0.7763945f, 0.59245867f),
                            new Quaternion(-0.104168504f, -0.6993916f, 0.16541237f, 0.6874875f),
                            new Quaternion(0.027420247f, -0.025787761f, 0.65408695f, 0.75548226f),
                            new Quaternion(-0.1533711f, -0.68855256f, 0.18246305f, 0.6848941f),
                            new Quaternion(0.021275302f, -0.033479612f, 0.6399298f, 0.76740885f),
                            new Quaternion(-0.17498645f, -0.6851137f, 0.10472808f, 0.69930744f),
                            new Quaternion(0.054147642f, -0.011495855f, 0.6977745f, 0.7141756f),
                            new Quaternion(-0.41499913f, -0.5886531f, 0.46796608f, 0.5121242f),
                            new Quaternion(-0.030873869f, -0.06599795f, 0.89949256f, 0.43081805f)
                        }
                    )
                )
            },
            {
                "DesertEagle",
                new(
                    new(
                        new(-0.0144038275f, -0.021272723f, -0.14781159f),
                        new(-0.67970735f, -0.55041623f, -0.3767678f, -0.30510056f),
                        new Quaternion[]
                        {
                            new Quaternion(-0.2747242f, 0.6331769f, -0.6467853f, 0.32447252f),
                            new Quaternion(-0.36415994f, 0.09027769f, 0.36777407f, 0.85087f),
                            new Quaternion(-0.1608729f, 0.68632853f, -0.32347894f, 0.63121665f),
                            new Quaternion(0.052046508f, -0.056174356f, -0.33248782f, 0.9399933f),
                            new Quaternion(-0.18494998f, 0.68248826f, -0.25237024f, 0.6605397f),
                            new Quaternion(-0.052508585f, 0.015766922f, -0.6419076f, 0.7648196f),
                            new Quaternion(-0.12890327f, 0.69525945f, -0.12518921f, 0.6959352f),
                            new Quaternion(-0.07164334f, 0.021977382f, -0.6281978f, 0.77443635f),
                            new Quaternion(-0.15971126f, 0.6888355f, -0.1369628f, 0.693714f),
                            new Quaternion(-0.08730694f, 0.075121626f, -0.8727196f, 0.4744417f)
                        }
                    ),
                    new(
                        new(-0.0760214f, -0.12741324f, -0.058799025f),
                        new(-0.54683554f, -0.44829798f, 0.44829792f, -0.5468356f),
                        new Quaternion[]
                        {
                            new Quaternion(0.079266444f, -0.70264995f, 0.33671194f, 0.62179184f),
                            new Quaternion(-0.19805633f, -0.08353945f, 0.41972604f, 0.8818305f),
                            new Quaternion(-0.16472852f, -0.68765104f, 0.22470124f, 0.67045504f),
                            new Quaternion(0.027867328f, -0.025303954f, 0.66717225f, 0.74395186f),
                            new Quaternion(-0.1774356f, -0.68281555f, 0.20612536f, 0.67807955f),
                            new Quaternion(0.022486519f, -0.032418378f, 0.67151123f, 0.7399433f),
                            new Quaternion(-0.1987899f, -0.6785879f, 0.12906955f, 0.69522804f),
                            new Quaternion(0.05507361f, -0.0055751204f, 0.77082384f, 0.6346389f),
                            new Quaternion(-0.4482907f, -0.55308473f, 0.50908184f, 0.48370284f),
                            new Quaternion(-0.09389701f, 0.031040415f, 0.59063756f, 0.800854f)
                        }
                    )
                )
            },
            {
                "Vector",
                new(
                    new(
                        new(0.018532446f, -0.005096681f, -0.123369716f),
                        new(-0.693463f, -0.50383043f, -0.4166746f, -0.30273193f),
                        new Quaternion[]
                        {
                            new Quaternion(0.12911305f, 0.69521934f, -0.31573963f, 0.6326993f),
                            new Quaternion(-0.21185397f, 0.064510025f, -0.35683548f, 0.9075378f),
                            new Quaternion(-0.29406828f, 0.66017056f, -0.37380916f, 0.5813479f),
                            new Quaternion(0.037768655f, -0.060643986f, -0.4393594f, 0.89546585f),
                            new Quaternion(-0.20865984f, 0.675552f, -0.27527168f, 0.6513955f),
                            new Quaternion(-0.044026922f, 0.032423154f, -0.8630429f, 0.5021627f),
                            new Quaternion(-0.30445793f, 0.63817245f, -0.30104363f, 0.63985467f),
                            new Quaternion(-0.062656336f, 0.041019604f, -0.8193209f, 0.5684233f),
                            new Quaternion(-0.08683456f, 0.7017452f, -0.06369801f, 0.70424145f),
                            new Quaternion(-0.07955605f, 0.08322701f, -0.91485804f, 0.38701278f)
                        }
                    ),
                    new(
                        new(-0.036599863f, -0.058166463f, 0.16634624f),
                        new(-0.5336605f, 0.46390384f, 0.5336604f, -0.46390396f),
                        new Quaternion[]
                        {
                            new Quaternion(0.21188219f, -0.67461526f, 0.21188231f, 0.6746155f),
                            new Quaternion(-0.21495287f, 0.00048828096f, 0.041801486f, 0.9757293f),
                            new Quaternion(-0.20049097f, -0.6780861f, 0.25948328f, 0.6577775f),
                            new Quaternion(0.03587398f, -0.0114025595f, 0.91630954f, 0.39869767f),
                            new Quaternion(-0.39124957f, -0.58820814f, 0.41446486f, 0.5737193f),
                            new Quaternion(0.03086336f, -0.021544514f, 0.8841457f, 0.4656929f),
                            new Quaternion(-0.42877075f, -0.5622745f, 0.36964482f, 0.6027982f),
                            new Quaternion(0.05460988f, 0.009060241f, 0.91025287f, 0.41033563f),
                            new Quaternion(-0.42351806f, -0.5800267f, 0.47846615f, 0.50524414f),
                            new Quaternion(-0.033783667f, -0.06210938f, 0.89064515f, 0.4491686f)
                        }
                    )
                )
            },
            {
                "AK47",
                new(
                    new(
                        new(0.024134094f, -0.014693424f, -0.15439539f),
                        new(-0.5987514f, -0.45943817f, -0.5204868f, -0.39938357f),
                        new Quaternion[]
                        {
                            new Quaternion(0.22461198f, 0.6704844f, -0.22461247f, 0.6704845f),
                            new Quaternion(-0.22034976f, 0.022132121f, -0.1737638f, 0.9595636f),
                            new Quaternion(0.044155516f, 0.7065582f, -0.09511218f, 0.6998424f),
                            new Quaternion(0.106678575f, -0.08143845f, -0.56451726f, 0.81443715f),
                            new Quaternion(-0.2204192f, 0.6718051f, -0.2865973f, 0.6464947f),
                            new Quaternion(-0.05131854f, 0.019071585f, -0.6911924f, 0.720594f),
                            new Quaternion(-0.18900838f, 0.68135476f, -0.18536699f, 0.68240076f),
                            new Quaternion(-0.0654966f, 0.03631901f, -0.77549f, 0.6269022f),
                            new Quaternion(-0.1476665f, 0.6915042f, -0.12483261f, 0.69601244f),
                            new Quaternion(-0.0955842f, 0.06421363f, -0.8104099f, 0.57443553f)
                        }
                    ),
                    new(
                        new(-0.05392594f, 0.010570048f, 0.175768f),
                        new(-0.6980452f, -0.112841636f, 0.36401823f, -0.6062103f),
                        new Quaternion[]
                        {
                            new Quaternion(0.17628498f, -0.6847796f, 0.24689844f, 0.66260237f),
                            new Quaternion(-0.21451281f, -0.013758889f, 0.1063749f, 0.97081375f),
                            new Quaternion(-0.0674232f, -0.7038852f, 0.12920551f, 0.6952019f),
                            new Quaternion(0.023972599f, -0.029022014f, 0.5542417f, 0.8315041f),
                            new Quaternion(-0.22488758f, -0.6688523f, 0.25266826f, 0.6619825f),
                            new Quaternion(0.027911114f, -0.026289051f, 0.81071335f, 0.5841864f),
                            new Quaternion(-0.4287724f, -0.5622738f, 0.36964288f, 0.6027989f),
                            new Quaternion(0.0547845f, 0.007915095f, 0.9014595f, 0.42930982f),
                            new Quaternion(-0.37055942f, -0.6290607f, 0.41338858f, 0.54413074f),
                            new Quaternion(-0.033780158f, -0.062103342f, 0.89064556f, 0.44916874f)
                        }
                    )
                )
            },
            {
                "M4A1S",
                new(
                    new(
                        new(0.0093118055f, -0.017693399f, -0.121235766f),
                        new(-0.6800367f, -0.52181053f, -0.40860718f, -0.3135353f),
                        new Quaternion[]
                        {
                            new Quaternion(0.14122717f, 0.6928601f, -0.30464932f, 0.6381132f),
                            new Quaternion(-0.21437024f, 0.055583786f, -0.31851822f, 0.9216844f),
                            new Quaternion(-0.19091208f, 0.6795703f, -0.3452771f, 0.61848235f),
                            new Quaternion(0.06413465f, -0.07162651f, -0.53405505f, 0.8399652f),
                            new Quaternion(-0.22041866f, 0.6718058f, -0.2865964f, 0.6464944f),
                            new Quaternion(-0.04535593f, 0.03055758f, -0.84125745f, 0.5378615f),
                            new Quaternion(-0.33744195f, 0.6213568f, -0.33411664f, 0.6232293f),
                            new Quaternion(-0.05768346f, 0.047733806f, -0.87757766f, 0.4735521f),
                            new Quaternion(-0.36475858f, 0.6057418f, -0.3446251f, 0.61746377f),
                            new Quaternion(-0.078972735f, 0.083785355f, -0.9175371f, 0.38061664f)
                        }
                    ),
                    new(
                        new(-0.07212996f, 0.013519242f, 0.20442991f),
                        new(-0.59379405f, -0.3839387f, 0.38393864f, -0.59379405f),
                        new Quaternion[]
                        {
                            new Quaternion(0.18820915f, -0.68159884f, 0.23529704f, 0.66681004f),
                            new Quaternion(-0.21488273f, -0.0055127703f, 0.06902932f, 0.97418165f),
                            new Quaternion(-0.12851495f, -0.6953298f, 0.18930484f, 0.68129593f),
                            new Quaternion(0.03081745f, -0.021613821f, 0.7551532f, 0.6544668f),
                            new Quaternion(-0.23658761f, -0.6648485f, 0.26412115f, 0.6574517f),
                            new Quaternion(0.02885596f, -0.024913777f, 0.8344712f, 0.54973114f),
                            new Quaternion(-0.36764875f, -0.60401404f, 0.30460957f, 0.6381336f),
                            new Quaternion(0.054639746f, 0.0088671055f, 0.90881526f, 0.41351032f),
                            new Quaternion(-0.31354192f, -0.6712052f, 0.34378108f, 0.57705253f),
                            new Quaternion(-0.031358503f, -0.065348f, 0.8980458f, 0.43388954f)
                        }
                    )
                )
            },
            {
                "Winchester",
                new(
                    new(
                        new(0.022239504f, -0.010052407f, -0.10266465f),
                        new(-0.63651574f, -0.40550524f, -0.55331475f, -0.35250047f),
                        new Quaternion[]
                        {
                            new Quaternion(0.24787572f, 0.6622368f, -0.20107618f, 0.6779148f),
                            new Quaternion(-0.21826972f, 0.037449997f, -0.24027678f, 0.9451047f),
                            new Quaternion(0.12135589f, 0.6843496f, -0.23605503f, 0.6791292f),
                            new Quaternion(0.2697584f, -0.12387261f, -0.8030514f, 0.516715f),
                            new Quaternion(-0.3970781f, 0.58497864f, -0.4536731f, 0.5425033f),
                            new Quaternion(-0.049852517f, 0.022589257f, -0.73977566f, 0.67062396f),
                            new Quaternion(-0.4206397f, 0.56833994f, -0.41759568f, 0.5706713f),
                            new Quaternion(-0.066367775f, 0.034712583f, -0.7599416f, 0.64566183f),
                            new Quaternion(-0.38567728f, 0.5926403f, -0.36596376f, 0.60506284f),
                            new Quaternion(-0.097125225f, 0.061858103f, -0.7961334f, 0.5940639f)
                        }
                    ),
                    new(
                        new(-0.07213008f, -0.007519934f, 0.19442977f),
                        new(-0.59379405f, -0.3839387f, 0.38393864f, -0.59379405f),
                        new Quaternion[]
                        {
                            new Quaternion(0.18820934f, -0.6815988f, 0.23529707f, 0.6668101f),
                            new Quaternion(-0.21490075f, -0.004763332f, 0.06562807f, 0.97441673f),
                            new Quaternion(-0.16472977f, -0.68764955f, 0.22470157f, 0.6704561f),
                            new Quaternion(0.032183927f, -0.019519193f, 0.79686683f, 0.6029813f),
                            new Quaternion(-0.3162773f, -0.63123214f, 0.3418411f, 0.6202091f),
                            new Quaternion(0.027001612f, -0.027504237f, 0.78768504f, 0.6148713f),
                            new Quaternion(-0.47614637f, -0.5227646f, 0.42077354f, 0.5682882f),
                            new Quaternion(0.054730106f, 0.008296251f, 0.9044351f, 0.4230046f),
                            new Quaternion(-0.41499802f, -0.5886515f, 0.46796578f, 0.51212716f),
                            new Quaternion(-0.032812472f, -0.06340175f, 0.8936386f, 0.44307277f)
                        }
                    )
                )
            },
            {
                "M249",
                new(
                    new(
                        new(0.012233582f, -0.02869395f, -0.12978935f),
                        new(-0.6800367f, -0.52181053f, -0.40860718f, -0.3135353f),
                        new Quaternion[]
                        {
                            new Quaternion(0.16532145f, 0.68750924f, -0.28219458f, 0.6483565f),
                            new Quaternion(-0.21758236f, 0.04125373f, -0.25673455f, 0.9407675f),
                            new Quaternion(-0.1717222f, 0.6309023f, -0.50760186f, 0.561083f),
                            new Quaternion(0.06162066f, -0.05080233f, -0.2296896f, 0.9699818f),
                            new Quaternion(-0.28944242f, 0.645067f, -0.3525965f, 0.6130151f),
                            new Quaternion(-0.046603784f, 0.02863603f, -0.8179953f, 0.57261837f),
                            new Quaternion(-0.32654667f, 0.6271525f, -0.32318866f, 0.6289644f),
                            new Quaternion(-0.06103112f, 0.04338513f, -0.8405386f, 0.53655183f),
                            new Quaternion(-0.46440795f, 0.53319097f, -0.44660583f, 0.5482481f),
                            new Quaternion(-0.08013665f, 0.08266986f, -0.9121342f, 0.39338937f)
                        }
                    ),
                    new(
                        new(-0.072130024f, 0.003184932f, 0.19442944f),
                        new(-0.59379405f, -0.3839387f, 0.38393864f, -0.59379405f),
                        new Quaternion[]
                        {
                            new Quaternion(0.1762853f, -0.6847797f, 0.24689853f, 0.66260207f),
                            new Quaternion(-0.21451283f, -0.013758351f, 0.1063752f, 0.97081375f),
                            new Quaternion(-0.12851456f, -0.6953296f, 0.18930492f, 0.6812962f),
                            new Quaternion(0.029482856f, -0.023401592f, 0.7150097f, 0.69810045f),
                            new Quaternion(-0.22488676f, -0.6688519f, 0.25266883f, 0.66198313f),
                            new Quaternion(0.028311135f, -0.02572018f, 0.82078785f, 0.5699511f),
                            new Quaternion(-0.34634477f, -0.6164789f, 0.28215322f, 0.6483738f),
                            new Quaternion(0.05530428f, 0.0023318357f, 0.85346055f, 0.5182094f),
                            new Quaternion(-0.29374066f, -0.6836401f, 0.31970242f, 0.5866371f),
                            new Quaternion(-0.047599714f, -0.042935103f, 0.8424517f, 0.53494483f)
                        }
                    )
                )
            },
            {
                "Magnum",
                new(
                    new(
                        new(-0.012608513f, -0.015096533f, -0.14175966f),
                        new(-0.70758253f, -0.5140887f, -0.39221925f, -0.28496397f),
                        new Quaternion[]
                        {
                            new Quaternion(-0.3092981f, 0.6570114f, -0.58788365f, 0.35645977f),
                            new Quaternion(-0.26366547f, 0.08669976f, 0.37092298f, 0.88621664f),
                            new Quaternion(-0.13225496f, 0.6890204f, -0.31561157f, 0.63886535f),
                            new Quaternion(0.0728902f, -0.06799104f, -0.45104253f, 0.88691884f),
                            new Quaternion(-0.22041558f, 0.67187256f, -0.28659347f, 0.64642745f),
                            new Quaternion(-0.05079126f, 0.020634415f, -0.71103513f, 0.70101607f),
                            new Quaternion(-0.23607793f, 0.6665335f, -0.23251696f, 0.66778463f),
                            new Quaternion(-0.069934875f, 0.0269175f, -0.6806906f, 0.72872835f),
                            new Quaternion(-0.15971206f, 0.6888336f, -0.1369621f, 0.693716f),
                            new Quaternion(-0.09160861f, 0.06980433f, -0.8430469f, 0.525364f)
                        }
                    ),
                    new(
                        new(-0.031318393f, 0.03628021f, -0.07544328f),
                        new(0.5416754f, -0.54167527f, -0.45451963f, 0.45451966f),
                        new Quaternion[]
                        {
                            new Quaternion(-0.0069560534f, -0.70707226f, 0.40998006f, 0.5761222f),
                            new Quaternion(-0.16303763f, -0.14008403f, 0.6692052f, 0.7113085f),
                            new Quaternion(-0.04281653f, -0.7058086f, 0.104864426f, 0.6992885f),
                            new Quaternion(0.022737516f, -0.029997274f, 0.5189357f, 0.8539842f),
                            new Quaternion(-0.043199047f, -0.7039151f, 0.07365322f, 0.705133f),
                            new Quaternion(0.008967962f, -0.040219773f, 0.31242752f, 0.94904745f),
                            new Quaternion(-0.090188585f, -0.7013318f, 0.01872268f, 0.7068587f),
                            new Quaternion(0.05001035f, -0.023729464f, 0.5132698f, 0.85644037f),
                            new Quaternion(-0.3705606f, -0.629063f, 0.41338792f, 0.5441278f),
                            new Quaternion(-0.098484725f, 0.039476678f, 0.5554301f, 0.82476646f)
                        }
                    )
                )
            },
        };
}

/// <summary>Two-bone arm IK that places a rigged hand on a gun according to a HandPose.</summary>
public static class HandPoser
{
    /// <summary>Walks arm.{side}_upper → arm.{side}_lower → hand.{side} under the shoulder, then each
    /// finger{n}.{side} and its .001 segment; null when the shoulder or a main arm bone is missing.</summary>
    public static Arm Find(Transform shoulder, string side)
    {
        // Unity's overloaded == also treats a destroyed Transform as null, so a shoulder whose
        // object was destroyed is rejected here too.
        if (shoulder == null)
            return null;
        // A fresh Arm is built on each call; its fingers array starts all null and is filled
        // below.
        var arm = new Arm();
        // Transform.Find with a plain name looks only at direct children, so each bone must sit
        // directly under the one before it. The side string is pasted into the name exactly as
        // given.
        arm.upper = shoulder.Find("arm." + side + "_upper");
        if (arm.upper == null)
            return null;
        // Each main bone is required; returning null on the first missing one means callers never
        // get an Arm whose upper, lower or hand is null.
        arm.lower = arm.upper.Find("arm." + side + "_lower");
        if (arm.lower == null)
            return null;
        // The hand bone is the last required link; the fingers below are optional.
        arm.hand = arm.lower.Find("hand." + side);
        if (arm.hand == null)
            return null;
        // Fingers are numbered 1 to 5 in the rig but stored in pairs from index 0. For example, i
        // = 2 looks up finger3.{side} into slot 4 and finger3.{side}.001 into slot 5.
        for (int i = 0; i < 5; i++)
        {
            // A missing base segment leaves both of its slots null instead of failing the arm, and
            // Apply skips null slots.
            Transform finger = arm.hand.Find($"finger{i + 1}.{side}");
            arm.fingers[i * 2] = finger;
            // The .001 segment is searched only under its own base segment, so a base that is
            // missing also hides its second segment.
            arm.fingers[i * 2 + 1] =
                finger != null ? finger.Find($"finger{i + 1}.{side}.001") : null;
        }
        // At this point upper, lower and hand are all non-null, so Valid is true for the returned
        // arm until any of those bones is destroyed.
        return arm;
    }

    /// <summary>How far the pose's target lies beyond the arm's reach, as a vector pointing back
    /// toward the shoulder; zero when the target is within reach.</summary>
    public static Vector3 ReachCorrection(Arm arm, Transform gun, HandPose pose)
    {
        // Needs an arm from Find, since it reads upper, lower and hand positions without null
        // checks.
        var shoulder = arm.upper.position;
        var toTarget = gun.TransformPoint(pose.pos) - shoulder;
        // Reach is the sum of the two current segment lengths less 0.012. That margin is larger
        // than the 0.002 Apply keeps, so a target this method reports as in reach can still be up
        // to about 0.01 short of Apply's limit.
        var reach =
            (arm.lower.position - shoulder).magnitude
            + (arm.hand.position - arm.lower.position).magnitude
            - 0.012f;
        // Distance is measured from the shoulder (upper bone) to the target in world space.
        var d = toTarget.magnitude;
        // Anything inside the reduced reach needs no correction.
        if (d <= reach)
            return Vector3.zero;
        // Unit vector toward the shoulder scaled by the overshoot. For example, segments 0.3 and
        // 0.25 give reach 0.538; a target 0.6 away yields a vector of length 0.062 pointing from
        // the target back toward the shoulder.
        return -toTarget / d * (d - reach);
    }

    /// <summary>
    /// Bone handles for one arm, filled by Find; Apply and ReachCorrection move and read these
    /// transforms directly.
    /// </summary>
    public sealed class Arm
    {
        /// <summary>
        /// Shoulder-side segment, elbow-side segment and hand, each the parent of the next.
        /// </summary>
        public Transform upper,
            lower,
            hand;

        /// <summary>
        /// Checks only the three main bones, not the fingers, and uses Unity null checks so
        /// destroyed bones count as missing.
        /// </summary>
        public bool Valid => upper != null && lower != null && hand != null;

        /// <summary>Each finger's base segment followed by its .001 segment; null where the rig lacks one.</summary>
        public Transform[] fingers = new Transform[10];
    }

    /// <summary>Two-bone aim with the length clamped at both ends, returning how far the target sat past
    /// full reach.</summary>
    public static float Apply(Arm arm, Transform gun, HandPose pose)
    {
        // The grip position and palm rotation are stored relative to the gun, so they are
        // converted to world space from the gun's current transform.
        Vector3 target = gun.TransformPoint(pose.pos);
        // Gun rotation is applied after the pose rotation, so the palm keeps its stored
        // orientation relative to the gun however the gun is turned.
        Quaternion palm = gun.rotation * pose.rot;
        Vector3 shoulder = arm.upper.position;
        Vector3 elbow = arm.lower.position;
        Vector3 wrist = arm.hand.position;
        // Segment lengths are measured from the live bone positions on every call instead of being
        // stored, so they follow the rig's current scale.
        float arm0 = (elbow - shoulder).magnitude;
        float fore0 = (wrist - elbow).magnitude;
        Vector3 toTarget = target - shoulder;
        float dist = toTarget.magnitude;
        // Full reach keeps a 0.002 margin so the arm never lies fully straight, and the 0.010
        // floor keeps it positive for degenerate rigs.
        float maxReach = Mathf.Max(0.010f, arm0 + fore0 - 0.002f);
        // Overshoot is taken before the clamp below and is what the method returns. With segments
        // 0.3 and 0.25 and a target 0.7 away, maxReach is 0.548 and inflate is 0.152.
        float inflate = Mathf.Max(0f, dist - maxReach);
        // The lower bound keeps a triangle possible when the target is too close, and keeps dist
        // above zero for the divide below. With the numbers above, dist becomes 0.548.
        dist = Mathf.Clamp(dist, Mathf.Abs(arm0 - fore0) + 0.002f, maxReach);
        // The solve works along the shoulder-to-target axis; the clamped dist is later applied
        // along this direction.
        Vector3 fwd = toTarget.normalized;
        // The bend direction comes from where the elbow already is, taken square to the reach
        // axis, so the elbow keeps bending to the same side as the current animation.
        Vector3 down = Vector3.ProjectOnPlane(elbow - shoulder, fwd);
        // When the elbow lies almost on the axis (a straight arm), there is no usable sideways
        // part, so world down projected onto the plane is used instead.
        if (down.sqrMagnitude < 1e-6f)
            down = Vector3.ProjectOnPlane(Vector3.down, fwd);
        down.Normalize();
        // The elbow's along-axis coordinate off both segments: (arm² - fore² + dist²) / 2dist
        // (dist is floored at the clamp above, so the divide is safe).
        float along = (arm0 * arm0 - fore0 * fore0 + dist * dist) / (2f * dist);
        // The elbow's distance off the axis, by Pythagoras on the upper segment; Max stops
        // rounding from giving a negative root. Continuing the example: along = (0.09 - 0.0625 +
        // 0.300304) / 1.096 ≈ 0.2991, so perp ≈ sqrt(0.09 - 0.08946) ≈ 0.023, a nearly straight
        // arm.
        float perp = Mathf.Sqrt(Mathf.Max(0f, arm0 * arm0 - along * along));
        Vector3 elbowTarget = shoulder + fwd * along + down * perp;
        // The hand goal lies on the line toward the target at the clamped distance, so an
        // out-of-reach target leaves the hand short of the grip by exactly the returned overshoot.
        Vector3 handTarget = shoulder + fwd * dist;
        // Rotating the upper bone swings its children too; it turns the current shoulder-to-elbow
        // direction onto the shoulder-to-elbow-target direction.
        arm.upper.rotation =
            Quaternion.FromToRotation(elbow - shoulder, elbowTarget - shoulder) * arm.upper.rotation;
        // The hand and lower positions are read again here instead of using the cached elbow and
        // wrist, because the upper rotation just above has moved them.
        arm.lower.rotation =
            Quaternion.FromToRotation(
                arm.hand.position - arm.lower.position,
                handTarget - arm.lower.position
            ) * arm.lower.rotation;
        // The palm is set in world space only after both arm rotations, because turning a parent
        // bone afterwards would carry the hand's rotation with it.
        arm.hand.rotation = palm;
        // Finger rotations are local, so they keep their shape relative to the palm just set;
        // slots left null by Find are skipped.
        for (int i = 0; i < 10; i++)
            if (arm.fingers[i] != null)
                arm.fingers[i].localRotation = pose.fingers[i];
        // Callers get the overshoot that the clamp removed; it is 0 when the target was within
        // maxReach.
        return inflate;
    }
}

/// <summary>
/// Registers with BepInEx under id "TalmeNix", which is also the Harmony id used in Awake.
/// </summary>
[BepInPlugin("TalmeNix", "TalmeNix", "1.1.0")]
[BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Hides the base instance Logger with a static one so that other classes can log through
    /// Plugin.Logger; it is set at the start of Awake.
    /// </summary>
    internal static new ManualLogSource Logger;
    /// <summary>
    /// Null when the bundle file is missing or fails to load; in that case no content is
    /// registered.
    /// </summary>
    public static AssetBundle ModAssets;
    public const string BundleName = "tgmassets";

    /// <summary>
    /// Set once in Awake from BepInEx's config file and only readable elsewhere.
    /// </summary>
    internal static PluginConfig Cfg { get; private set; }

    private void Awake()
    {
        // Assigned first so that every later step, including config creation, can log.
        Logger = base.Logger;
        // Config is created before the log lines below, which read its entries.
        Cfg = new PluginConfig(Config);
        // Runs before any content is registered, so the network behaviours' handlers are set up
        // first.
        InitializeNetworkBehaviours();
        // One summary line per configured gun, showing its enabled state, prices, magazine, fire
        // rate, fire mode and damage as currently set.
        foreach (GunConfig g in Cfg.Guns)
            Logger.LogInfo(
                $"[{g.Name}] {(g.Enabled.Value ? "enabled" : "disabled")}: ${g.Price.Value}, ammo ${g.AmmoPrice.Value}, mag {g.MagSize.Value}, {g.FireRate.Value}/s {(g.FullAuto.Value ? "auto" : "semi")}, {g.EnemyDamage.Value} dmg"
            );
        Logger.LogInfo(
            $"[ShipHMG] {(Cfg.ShipHMG.Enabled.Value ? "enabled" : "disabled")}: ${Cfg.ShipHMG.PricePerSide.Value} per side, Old Bird armor {Cfg.ShipHMG.OldBirdArmor.Value}"
        );
        Logger.LogInfo(
            $"[RobotDog] {(Cfg.RobotDog.Enabled.Value ? "enabled" : "disabled")}: ${Cfg.RobotDog.Price.Value}, carries {Cfg.RobotDog.Capacity.Value}"
        );
        // Info.Location is the plugin DLL's path, so the bundle must sit in the same folder under
        // the exact name tgmassets.
        string path = Path.Combine(Path.GetDirectoryName(Info.Location), BundleName);
        // Checking that the file exists first means a missing file leads to the error below
        // instead of a load attempt. AssetBundle.LoadFromFile also returns null on an unreadable
        // file.
        ModAssets = File.Exists(path) ? AssetBundle.LoadFromFile(path) : null;
        // A missing bundle only skips content registration; the Harmony patches below are still
        // applied.
        if (ModAssets == null)
            Logger.LogError(
                "Asset bundle '" + BundleName + "' missing or unreadable at " + path + ": nothing registered."
            );
        else
            Content.Register(ModAssets);
        // PatchAll applies every Harmony patch class found in this plugin's assembly.
        new Harmony("TalmeNix").PatchAll(typeof(Plugin).Assembly);
        Logger.LogInfo("Plugin TalmeNix v1.1.0 is loaded!");
    }

    /// <summary>Runs every RuntimeInitializeOnLoadMethod in this assembly so the network behaviours
    /// register their RPC handlers.</summary>
    private static void InitializeNetworkBehaviours()
    {
        // Searches every type in this assembly. BindingFlags leaves out Public, so only non-public
        // methods, instance or static, are found. Each match is invoked with no target and no
        // arguments, so it must be static and parameterless. Awake calls this once, before content
        // is registered.
        foreach (var type in Assembly.GetExecutingAssembly().GetTypes())
            foreach (
                var method in type.GetMethods(
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static
                )
            )
                if (
                    method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false).Length
                    != 0
                )
                    method.Invoke(null, null);
    }
}
