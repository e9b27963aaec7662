using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalnoTia.CardReport
{
    /// <summary>The input of the crossbar that can be routed to an output pin.</summary>
    sealed class InputChoice
    {
        public string Label = "";
        public int Output;
        public int Input;

        /// <summary>
        /// The video inputs that can be routed to the first video output, each
        /// labelled with its connector type and index.
        /// </summary>
        public static List<InputChoice> For(CardFacts facts)
        {
            List<InputChoice> choices = new List<InputChoice>();

            // Only the first video output in device order is offered; without one the list comes
            // back empty.
            CardFacts.CrossbarOutput output = facts.CrossbarOutputPins.FirstOrDefault(o => IsVideo(o.Type));
            if (output == null)
            {
                return choices;
            }

            // An input must itself be video and list this output's Index; choices keep the device
            // order of CrossbarInputs.
            IEnumerable<CardFacts.CrossbarInput> reachable = facts.CrossbarInputs
                .Where(i => IsVideo(i.Type) && i.Outputs.Contains(output.Index));

            foreach (CardFacts.CrossbarInput input in reachable)
            {
                // For type 2 at index 3 the label reads "Composite - input 3".
                choices.Add(new InputChoice
                {
                    Output = output.Index,
                    Input = input.Index,
                    Label = Name(input.Type) + " - input "
                        + input.Index.ToString(CultureInfo.InvariantCulture)
                });
            }
            return choices;
        }

        /// <summary>
        /// The choice the video output is routed to now, or nothing when it is not
        /// one of the inputs that can be routed there.
        /// </summary>
        public static InputChoice Current(CardFacts facts, List<InputChoice> choices)
        {
            CardFacts.CrossbarOutput output = facts.CrossbarOutputPins.FirstOrDefault(o => IsVideo(o.Type));
            // Null when there is no video output or when RoutedTo matches no offered input.
            return output == null ? null : choices.FirstOrDefault(c => c.Input == output.RoutedTo);
        }

        private static bool IsVideo(int type)
        {
            // Zero and every code from 0x1000 up are not counted as video.
            return type > 0 && type < 0x1000;
        }

        private static string Name(int type)
        {
            switch (type)
            {
                case 1: return "Tuner";
                case 2: return "Composite";
                case 3: return "S-Video";
                case 4: return "RGB";
                case 5: return "Component";
                case 6: return "HDMI (digital)";
                case 7: return "Digital (parallel)";
                case 9: return "AUX";
                case 14: return "SCART";
                default:
                    // Unlisted codes still get a label, e.g. type 8 gives "Video connector type
                    // 8".
                    return "Video connector type "
                        + type.ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
