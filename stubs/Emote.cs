// Stand-in for the dance emote plug-in (outside code, not served): its plug-in entry, present only
// when the host loads it, and the rig it puts under each body's model. The host plays a dance by
// setting the rig's clip name and enabling its Animator.
using BepInEx;
using RoR2;
using UnityEngine;

namespace EmotesAPI
{
    [BepInPlugin("com.emoteauthor.smugdanceemote", "SmugDanceEmote", "1.0.0")]
    public class SmugDanceEmotePlugin : BaseUnityPlugin
    {
        void Update()
        {
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                Transform model = body.modelLocator ? body.modelLocator.modelTransform : null;
                if (!model || model.GetComponentInChildren<BoneMapper>(true)) continue;
                var rig = new GameObject("EmoteRig");
                rig.transform.SetParent(model, false);
                var mapper = rig.AddComponent<BoneMapper>();
                mapper.a2 = rig.AddComponent<Animator>();
                mapper.a2.enabled = false;
            }
        }
    }

    public class BoneMapper : MonoBehaviour
    {
        public string currentClipName = "none";
        public Animator a2;
    }
}
