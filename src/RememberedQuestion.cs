/*
 * Stores one answered question: its text, the option labels offered, and the index of the chosen
 * option.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RICBox.Product.R_RAA2S425x
{
    public class RememberedQuestion
    {
        [JsonConstructor]
        public RememberedQuestion(string text, List<string> options, int choice)
        {
            Text = text;
            Options = options;
            Choice = choice;
        }

        /// <summary>
        /// The copy shares the same Options list instance, so changes to that list show in both
        /// objects.
        /// </summary>
        public RememberedQuestion(RememberedQuestion input)
        {
            Text = input.Text;
            Options = input.Options;
            Choice = input.Choice;
        }

        public string Text { get; init; }
        public List<string> Options { get; init; }
        public int Choice { get; init; }
    }
}
