// Stand-in for the game's Vintagestory.API.Common.Animation (and its key frames, meta data, blend modes): only what the mod calls.
using System.Collections.Generic;
using System.Linq;

namespace Vintagestory.API.Common
{
    /// <summary>
    /// Only Repeat and Hold exist in this stub, while the game's enum also has Stop and EaseOut.
    /// </summary>
    public enum EnumEntityAnimationEndHandling { Repeat, Hold }

    /// <summary>
    /// Only Add exists in this stub, while the game's enum also has Average and AddAverage.
    /// </summary>
    public enum EnumAnimationBlendMode { Add }

    public partial class Animation
    {
        public string Name;
        public string Code;
        public int QuantityFrames;
        public AnimationKeyFrame[] KeyFrames;
        public EnumEntityAnimationEndHandling OnAnimationEnd = EnumEntityAnimationEndHandling.Repeat;

        public Animation Clone()
        {
            var copy = (Animation)MemberwiseClone();
            copy.KeyFrames = KeyFrames?.Select(k => k?.Clone()).ToArray();
            return copy;
        }
    }

    public partial class AnimationKeyFrame
    {
        public int Frame;
        public Dictionary<string, AnimationKeyFrameElement> Elements;

        public AnimationKeyFrame Clone() => new AnimationKeyFrame
        {
            Frame = Frame,
            Elements = Elements?.ToDictionary(e => e.Key, e => e.Value == null ? null : (AnimationKeyFrameElement)e.Value.MemberwiseCloneElement())
        };
    }

    public partial class AnimationKeyFrameElement
    {
        public double? OffsetX, OffsetY, OffsetZ;
        public double? RotationX, RotationY, RotationZ;
        public double? StretchX, StretchY, StretchZ;

        internal object MemberwiseCloneElement() => MemberwiseClone();

        // Component i of rotation X, Y, Z, offset X, Y, Z, stretch X, Y, Z.
        internal double? this[int i] => i switch
        {
            0 => RotationX, 1 => RotationY, 2 => RotationZ,
            3 => OffsetX, 4 => OffsetY, 5 => OffsetZ,
            6 => StretchX, 7 => StretchY, _ => StretchZ
        };
    }

    public partial class AnimationMetaData
    {
        public string Code;
        public string Animation;
        public float AnimationSpeed = 1f;
        public float EaseInSpeed = 10f;
        public float EaseOutSpeed = 10f;
        public float Weight = 1f;
        public EnumAnimationBlendMode BlendMode = EnumAnimationBlendMode.Add;

        internal static uint Crc32(string text)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(text))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }
    }
}
