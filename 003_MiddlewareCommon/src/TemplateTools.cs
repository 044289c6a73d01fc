/*
 * Renders HTML receipts from Handlebars templates and adds two helpers. ifCompare is a block
 * helper that picks the main or else section by comparing two values, and sumAsCurrency adds up to
 * five numbers and prints the sum with a currency symbol. CompileTemplateWithHelpers builds a
 * private Handlebars environment, registers the helpers with the caller's symbol captured, and
 * returns the compiled template. MergeDataIntoTemplate compiles and applies it in one call.
 * Argument errors in the helpers are written into the output as text rather than thrown.
 */
using HandlebarsDotNet;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace Middleware.Common
{
    public class TemplateTools
    {

        /// <summary>
        /// Compiles a template that uses Handlebars.js with helper functions pertinent to receipt generation.
        /// </summary>
        /// <param name="template">The .html template to compile.</param>
        /// <param name="currencySymbol">The symbol to use for currency representations (e.g. ["$", "€", "£"]).</param>
        /// <returns>A function (i.e. delegate) that can accept an object to serve as the data context for the template and will output an HTML string.</returns>
        public Func<object, string> CompileTemplateWithHelpers(string template, string currencySymbol)
        {
            // A separate environment per call keeps the helpers, and the currency symbol they
            // capture, apart from the global Handlebars instance and from other templates.
            IHandlebars handlebars = Handlebars.Create();

            #region Register Helper: ifCompare
            // Used as {{#ifCompare a "op" b}}...{{else}}...{{/ifCompare}}, with the left value,
            // the operator and the right value as the three arguments.
            handlebars.RegisterHelper("ifCompare", (writer, options, context, args) =>
            {
                // Problems are reported by writing a message in place of the block, so a bad call
                // shows up in the rendered HTML.
                if (args.Length != 3)
                {
                    writer.Write("ifCompare:Wrong number of arguments");
                    return;
                }

                // Missing data arrives as an UndefinedBindingResult object rather than null, so
                // both cases are checked, with the type matched by name.
                if (args[0] == null || args[0].GetType().Name == "UndefinedBindingResult")
                {
                    writer.Write("ifCompare:args[0] undefined");
                    return;
                }

                if (args[1] == null || args[1].GetType().Name == "UndefinedBindingResult")
                {
                    writer.Write("ifCompare:args[1] undefined");
                    return;
                }

                if (args[2] == null || args[2].GetType().Name == "UndefinedBindingResult")
                {
                    writer.Write("ifCompare:args[2] undefined");
                    return;
                }

                // The left value decides the comparison kind: a .NET string, or a JSON value that
                // is neither integer nor float, is compared as text; anything else is parsed as a
                // number.
                if ((args[0].GetType().Name == "String") || (args[0] is JValue value && value.Type != JTokenType.Integer && value.Type != JTokenType.Float))
                {
                    string string1 = args[0].ToString()!;
                    string string2 = args[2].ToString()!;
                    string comparisonOperator = args[1].ToString()!;
                    // An operator other than >, <, =, ==, != or <> matches no case in either
                    // branch, and then neither block is rendered.
                    switch (comparisonOperator)
                    {
                        // For text, > and < compare lengths, not alphabetical order: "abc" > "z"
                        // renders the main block because 3 > 1.
                        case ">":
                            if (string1.Length > string2.Length)
                            {
                                options.Template(writer, context);
                            }
                            else
                            {
                                options.Inverse(writer, context);
                            }
                            break;

                        case "=":
                        case "==":
                            // = and == compare the text exactly, with case counted.
                            if (string1 == string2)
                            {
                                options.Template(writer, context);
                            }
                            else
                            {
                                options.Inverse(writer, context);
                            }
                            break;

                        case "<":
                            if (string1.Length < string2.Length)
                            {
                                options.Template(writer, context);
                            }
                            else
                            {
                                options.Inverse(writer, context);
                            }
                            break;

                        case "!=":
                        case "<>":
                            if (string1 != string2)
                            {
                                options.Template(writer, context);
                            }
                            else
                            {
                                options.Inverse(writer, context);
                            }
                            break;
                    }
                }
                else
                {
                    // Both sides are parsed from their string form, so a right value that is not
                    // numeric makes float.Parse throw during rendering.
                    float number1 = float.Parse(args[0].ToString()!);
                    float number2 = float.Parse(args[2].ToString()!);
                    string comparisonOperator = args[1].ToString()!;
                    switch (comparisonOperator)
                    {
                        case ">":
                            if (number1 > number2)
                            {
                                options.Template(writer, context);
                            }
                            else
                            {
                                options.Inverse(writer, context);
                            }
                            break;

                        case "=":
                        case "==":
                            // Values are compared after conversion to float, so "5" and "5.0"
                            // count as equal.
                            if (number1 == number2)
                            {
                                options.Template(writer, context);
                            }
                            else
                            {
                                options.Inverse(writer, context);
                            }
                            break;

                        case "<":
                            if (number1 < number2)
                            {
                                options.Template(writer, context);
                            }
                            else
                            {
                                options.Inverse(writer, context);
                            }
                            break;

                        case "!=":
                        case "<>":
                            if (number1 != number2)
                            {
                                options.Template(writer, context);
                            }
                            else
                            {
                                options.Inverse(writer, context);
                            }
                            break;
                    }
                }

                return;
            });
            #endregion

            #region Register Helper: sumAsCurrency
            // Used as {{sumAsCurrency a b ...}}; the first argument is required, the next four are
            // optional and any argument beyond the fifth is ignored.
            handlebars.RegisterHelper("sumAsCurrency", (writer, context, args) =>
            {
                double sum = 0d;

                if (args.Length == 0)
                {
                    writer.Write("sumAsCurrency:At least one argument is required");
                    return;
                }

                if (args[0] == null || args[0].GetType().Name == "UndefinedBindingResult")
                {
                    writer.Write("sumAsCurrency:args[0] undefined");
                    return;
                }

                // As in ifCompare, values are parsed from their string form, here as double.
                sum += double.Parse(args[0].ToString()!);

                // Optional arguments that are null or undefined are skipped rather than reported.
                if (args.Length >= 2 && args[1] != null && args[1].GetType().Name != "UndefinedBindingResult")
                {
                    sum += double.Parse(args[1].ToString()!);
                }
                if (args.Length >= 3 && args[2] != null && args[2].GetType().Name != "UndefinedBindingResult")
                {
                    sum += double.Parse(args[2].ToString()!);
                }
                if (args.Length >= 4 && args[3] != null && args[3].GetType().Name != "UndefinedBindingResult")
                {
                    sum += double.Parse(args[3].ToString()!);
                }
                if (args.Length >= 5 && args[4] != null && args[4].GetType().Name != "UndefinedBindingResult")
                {
                    sum += double.Parse(args[4].ToString()!);
                }

                // The symbol is prefixed to a custom format with at least one integer digit and
                // exactly two decimals: with "$", 3.5 and 1.25 print as "$4.75", and 0 prints as
                // "$0.00".
                writer.Write(sum.ToString(currencySymbol + "#######0.00"));

                return;
            });
            #endregion

            // compile the template now
            return handlebars.Compile(template);
        }


        /// <summary>
        /// Merges data from a specified object into a specified HTML template, returning the complete HTML for the merged template.
        /// </summary>
        /// <param name="template">The .html template (can contain CSS in-line, too) to merge with the data.</param>
        /// <param name="data">An object containing properties and values that correspond to tokens in the template.</param>
        /// <param name="currencySymbol">The symbol to use for currency representations (e.g. [$, €, £]).</param>
        /// <returns>A string containing the HTML after merging the data with the template.</returns>
        public string MergeDataIntoTemplate(string template, object data, string currencySymbol)
        {
            // Compiles again on every call; callers merging the same template many times can keep
            // the delegate from CompileTemplateWithHelpers instead.
            var compiledTemplate = CompileTemplateWithHelpers(template, currencySymbol);

            return compiledTemplate(data);
        }
    }
}
