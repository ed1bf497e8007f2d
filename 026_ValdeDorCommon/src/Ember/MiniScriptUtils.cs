/*
 * Converts values between C# and Unity types and MiniScript values, and registers the script
 * functions (intrinsics) that scripts use to reach game objects, files and the network.
 * Minify(object) and DeMinify(Value, Type) choose a typed overload from the runtime or requested
 * type, and lists and dictionaries call back into them for each element. Maps built for sparks and
 * traits install assignOverride callbacks, so a script assignment to a trait goes through DeMinify
 * into the trait object. DefineIntrinsics registers every intrinsic once, and the intrinsics share
 * static dictionaries: global string and number variables, REST query status and download status,
 * each keyed by a script-chosen name. REST and download calls return at once; their async helpers
 * later store results through EmberParser.Instance.SetGlobalValue under the same key and set the
 * status that scripts poll.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Ember.MiniscriptTypes;
using ValdeDor.Common.Utilities;
using Miniscript;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using UnityEngine.Networking;
using Ray = UnityEngine.Ray;
using Value = Miniscript.Value;

namespace ValdeDor.Common.Ember
{
    /// <summary>
    /// All state lives in static fields, so every script using these intrinsics in the process sees
    /// the same global variables, query statuses and download statuses.
    /// </summary>
    public static class MiniScriptUtils
    {
        /// <summary>
        /// Picks the typed overload from the runtime type of value and reports success as a bool.
        /// Unsupported types, including null (which matches no type pattern and falls to default),
        /// log a warning and return false. Any exception from an overload, such as a list element
        /// that cannot be converted, is logged and also becomes false, so callers only need to
        /// check the return value. DeMinify behaves differently and rethrows script errors.
        /// </summary>
        public static bool Minify(object value, out Value outputValue)
        {
            outputValue = null;
            try
            {
                // check if we can serialize the value into a ValMap
                switch (value)
                {
                    // The implicit Vector2 to Vector3 conversion sets z to 0, so (1, 2) is written
                    // as "(1, 2, 0)" and a Vector2 target reads back only x and y.
                    case Vector2 vector2:
                        outputValue = Minify((Vector3) vector2);
                        break;
                    case Vector3 vector3:
                        outputValue = Minify(vector3);
                        break;
                    // Both cases share the cast below and are written as four comma-separated
                    // components.
                    case ValTypes.Vector4:
                    case Vector4:
                        outputValue = Minify((Vector4) value);
                        break;
                    case float f:
                        outputValue = Minify(f);
                        break;
                    case double d:
                        outputValue = Minify(d);
                        break;
                    case int i:
                        outputValue = Minify(i);
                        break;
                    case bool b:
                        outputValue = Minify(b);
                        break;
                    // An enum is stored by its member name, so a value Bar of some enum becomes
                    // the string "Bar"; DeMinify reads it back with a case-insensitive
                    // Enum.TryParse.
                    case Enum e:
                        outputValue = Minify(e.ToString());
                        break;
                    case string s:
                        outputValue = Minify(s);
                        break;
                    // Matches arrays and generic lists alike; each element is converted
                    // recursively, and one element that cannot be converted throws inside
                    // Minify(IList), so the catch below returns false for the whole list.
                    case IList list:
                        outputValue = Minify(list);
                        break;
                    // Only these two exact dictionary types are matched; a dictionary with any
                    // other key or value types falls to default.
                    case Dictionary<string, string> dictStringString:
                        outputValue = Minify(dictStringString);
                        break;
                    case Dictionary<string, float> dictStringFloat:
                        outputValue = Minify(dictStringFloat);
                        break;
                    case Color32 color:
                        outputValue = Minify(color);
                        break;
                    default:
                        Debug.LogWarning($"Cannot minify type {value?.GetType()}");
                        return false;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }
    
            return true;
        }

        /// <summary>
        /// Converts a script value to desiredType, requiring a specific MiniScript value class for
        /// each target: vectors, enums, strings and colours need ValString, numbers and bools need
        /// ValNumber, lists need ValList and dictionaries need ValMap. A value of the wrong class
        /// throws MiniscriptException, which the catch rethrows so the script sees an error; any
        /// other exception is logged and gives false. A null val also ends as false, because
        /// building the error message calls GetType on it and the resulting NullReferenceException
        /// is logged.
        /// </summary>
        public static bool DeMinify(Value val, Type desiredType, out object outputValue)
        {
            outputValue = null;
            try
            {
                // All three vector types travel as text like "(x, y, z)" and are parsed as a
                // Vector4 first; missing components read as 0 and the narrowing casts below drop
                // the extra ones.
                if (desiredType == typeof(Vector2) || desiredType == typeof(Vector3) || desiredType == typeof(Vector4))
                {
                    if (!(val is ValString valString))
                    {
                        throw new MiniscriptException($"Cannot de-minify type {val.GetType()} to type {desiredType}. Ensure it is a ValString");
                    }

                    if (desiredType == typeof(Vector2))
                    {
                        // The explicit Vector4 to Vector2 conversion keeps x and y, so "(1, 2, 3)"
                        // becomes (1, 2).
                        outputValue = (Vector2) valString.DeMinifyVector4();
                    }
                    else if (desiredType == typeof(Vector3))
                    {
                        outputValue = (Vector3) valString.DeMinifyVector4();
                    }
                    else
                    {
                        outputValue = valString.DeMinifyVector4();
                    }
                }
                else if (desiredType == typeof(float))
                {
                    if (!(val is ValNumber valNumber))
                    {
                        throw new MiniscriptException($"Cannot de-minify type {val.GetType()} to type {desiredType}. Ensure it is a ValNumber");
                    }

                    // MiniScript numbers hold doubles, so a float target takes the value through
                    // FloatValue and can lose precision.
                    outputValue = valNumber.DeMinifyFloat();
                }   
                else if (desiredType == typeof(double))  
                {
                    if (!(val is ValNumber valNumber))
                    {
                        throw new MiniscriptException($"Cannot de-minify type {val.GetType()} to type {desiredType}. Ensure it is a ValNumber");
                    }

                    outputValue = valNumber.DeMinifyDouble();
                }
                else if (desiredType == typeof(int)) 
                {
                    if (!(val is ValNumber valNumber))
                    {
                        throw new MiniscriptException($"Cannot de-minify type {val.GetType()} to type {desiredType}. Ensure it is a ValNumber");
                    }

                    outputValue = valNumber.DeMinifyInt();
                }
                else if (desiredType == typeof(bool))
                {
                    // Bools arrive as numbers, as written by ValNumber.Truth; DeMinifyBool counts
                    // 1 and above as true, so 2 is true while 0 and -1 are false.
                    if (!(val is ValNumber valNumber))
                    {
                        throw new MiniscriptException($"Cannot de-minify type {val.GetType()} to type {desiredType}. Ensure it is a ValNumber");
                    }
                
                    outputValue = valNumber.DeMinifyBool();
                }
                else if (desiredType.IsEnum) 
                {
                    if (!(val is ValString valString))
                    {
                        throw new MiniscriptException($"Cannot de-minify type {val.GetType()} to type {desiredType}. Ensure it is a ValString");
                    }

                    if(!desiredType.IsEnum) return false;

                    // The parse ignores case, so "bar" matches a member Bar; a name that matches
                    // nothing returns false without an exception and leaves outputValue null.
                    // Enum.TryParse also accepts numeric text such as "3".
                    if (!Enum.TryParse(desiredType, valString.value, true, out var enumOutput)) return false;
                
                    outputValue = enumOutput;
                }
                else if (desiredType == typeof(string)) 
                {
                    if (!(val is ValString valString))
                    {
                        throw new MiniscriptException($"Cannot de-minify type {val.GetType()} to type {desiredType}. Ensure it is a ValString");
                    }

                    outputValue = valString.DeMinifyString();
                }
                else if (typeof(IList).IsAssignableFrom(desiredType)) 
                {
                    if (!(val is ValList valueList))
                    {
                        throw new MiniscriptException($"Cannot de-minify type {val.GetType()} to type {desiredType}. Ensure it is a ValList");
                    }

                    var genericArguments = desiredType.GetGenericArguments();
                    IList list;
                    if (genericArguments.Length == 0) // likely System.Collections.IList
                    {
                        // With typeof(object) as the element type, none of the typed branches
                        // above match, so each element comes out through the final fallback
                        // branch.
                        list = valueList.DeMinify<object>() as IList;
                    }
                    else // likely a List of something
                    {
                        // Single() throws for a type with more than one generic argument; that
                        // exception is not a MiniscriptException, so it is logged and the method
                        // returns false.
                        list = valueList.DeMinify(genericArguments.Single());
                    }
                    
                    // desiredType needs a public constructor that accepts the built list; for
                    // List<T> that is the copying IEnumerable<T> constructor. Elements that failed
                    // to convert were skipped, so the result can be shorter than the script list.
                    outputValue = Activator.CreateInstance(desiredType, list);
                }
                else if (desiredType == typeof(Dictionary<string, string>))
                {
                    if (!(val is ValMap valMap))
                    {
                        throw new MiniscriptException($"Cannot de-minify type {val.GetType()} to type {desiredType}. Ensure it is a ValMap");
                    }
                    
                    // Keys and values go through ConvertType, which takes string or number values
                    // only.
                    outputValue = valMap.DeMinifyDictionary<string, string>();
                }
                else if (desiredType == typeof(Dictionary<string, float>))
                {
                    if (!(val is ValMap valMap))
                    {
                        throw new MiniscriptException($"Cannot de-minify type {val.GetType()} to type {desiredType}. Ensure it is a ValMap");
                    }
                    
                    outputValue = valMap.DeMinifyDictionary<string, float>();
                }
                else if (desiredType == typeof(Color32))
                {
                    if (!(val is ValString valueString))
                    {
                        throw new MiniscriptException($"Cannot de-minify type {val.GetType()} to type {desiredType}. Ensure it is a ValMap");
                    }

                    // Accepts an HTML colour string or a vector string; see DeMinifyColor32.
                    outputValue = valueString.DeMinifyColor32();
                }
                else
                {
                    // Any other type is not converted: the result is a new ValString holding val's
                    // text, a warning is logged and the method still returns true.
                    Debug.LogWarning($"Type {desiredType} was de-minified as a string");
                    outputValue = new ValString(val.ToString());
                }
            }
            catch (Exception e)
            {
                // Script errors keep their type so the interpreter reports them to the script;
                // anything else is logged and reported as false.
                if (e is MiniscriptException miniscriptException)
                {
                    throw miniscriptException;
                }
            
                Debug.LogException(e);
                return false;
            }
    
            return true;
        }

        public static ValString Minify(this string s)
        {
            return new ValString(s);
        }
        
        public static string DeMinifyString(this ValString s)
        {
            return s.value;
        }
        
        public static ValNumber Minify(this float f)
        {
            return new ValNumber(f);
        }
        
        public static float DeMinifyFloat(this ValNumber n)
        {
            return n.FloatValue();
        }

        public static ValNumber Minify(this double d)
        {
            return new ValNumber(d);
        }

        public static double DeMinifyDouble(this ValNumber n)
        {
            return n.DoubleValue();
        }

        public static ValNumber Minify(this int i)
        {
            return new ValNumber(i);
        }
        
        public static int DeMinifyInt(this ValNumber n)
        {
            return n.IntValue();
        }
        
        public static ValNumber Minify(this bool b)
        {
            return ValNumber.Truth(b);
        }
        
        public static bool DeMinifyBool(this ValNumber n)
        {
            // Uses IntValue with a threshold of 1, so 1 and 5 read as true and 0 and negatives as
            // false.
            return n.IntValue() >= 1;
        }

        public static ValString Minify(this Vector3 v3)
        {
            // FormattableString.Invariant keeps '.' as the decimal separator in every culture.
            // This matters because the components are separated by commas: in a culture with
            // decimal commas, 1.5 would be written "1,5" and DeMinifyVector4 would split it into
            // two components.
            return new ValString(FormattableString.Invariant($"({v3.x}, {v3.y}, {v3.z})"));
        }

        public static ValString Minify(this Vector4 v4)
        {
            return new ValString(FormattableString.Invariant($"({v4.x}, {v4.y}, {v4.z}, {v4.w})"));
        }

        /// <summary>
        /// Strips whitespace and parentheses, splits on commas and parses up to four parts with the
        /// invariant culture. Missing components stay 0 and parts beyond the fourth are ignored, so
        /// "(1, 2)" gives (1, 2, 0, 0). Every bad part among the first four is collected, and one
        /// MiniscriptException lists them all; "(1, x, 3)" fails with "Y component x is not a
        /// number." An empty string splits into one empty part and fails on X.
        /// </summary>
        public static Vector4 DeMinifyVector4(this ValString s)
        {
            var str = s.value.Trim();
            // Removing all whitespace before splitting makes "1 , 2" and "1,2" parse the same, and
            // also joins digits split by a space, so "1 2" reads as 12.
            var strArray = new string(str.Where(c => !char.IsWhiteSpace(c) && c != '(' && c != ')').ToArray()).Split(',');
            var v4 = new Vector4();
            var errors = new List<string>();
            if (strArray.Length > 0)
            {
                if(float.TryParse(strArray[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x))
                {
                    v4.x = x;
                }
                else
                {
                    errors.Add("X component " + strArray[0]+" is not a number.");
                }
            }
            if (strArray.Length > 1)
            {
                if (float.TryParse(strArray[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                {
                    v4.y = y;
                }
                else
                {
                    errors.Add("Y component " + strArray[1] + " is not a number.");
                }
            }
            if (strArray.Length > 2)
            {
                if (float.TryParse(strArray[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
                {
                    v4.z = z;
                }
                else
                {
                    errors.Add("Z component " + strArray[2] + " is not a number.");
                }
            }
            if (strArray.Length > 3)
            {
                if (float.TryParse(strArray[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var w))
                {
                    v4.w = w;
                }
                else
                {
                    errors.Add("W component " + strArray[3] + " is not a number.");
                }
            }
            // Errors are gathered first so a script author sees every bad component in one message
            // rather than one per run.
            if (errors.Count > 0)
            {
                throw new MiniscriptException("The string " + s.value + " is not in a valid Vector4 format.\n" + string.Join("\n",errors));
            }
            return v4;
        }

        /// <summary>
        /// Copies each pair into a new ValMap with string keys and ValString values; later changes
        /// to either side do not affect the other.
        /// </summary>
        public static ValMap Minify(this Dictionary<string, string> dictionary)
        {
            var map = new ValMap();
            foreach (var key in dictionary.Keys)
            {
                map[key] = new ValString(dictionary[key]);
            }

            return map;
        }
        
        /// <summary>
        /// Converts each key and value of the map with ConvertType. Keys that convert to the same
        /// TX collide: a number key 1 and a string key "1" both become "1" as strings, and
        /// Dictionary.Add throws ArgumentException, which DeMinify logs before returning false.
        /// </summary>
        public static Dictionary<TX, TY> DeMinifyDictionary<TX, TY>(this ValMap valMap)
        {
            var dictionary = new Dictionary<TX, TY>();
            foreach (var (key, val) in valMap.map)
            {
                var convertedKey = ConvertType<TX>(key);
                var convertedValue = ConvertType<TY>(val);
            
                dictionary.Add(convertedKey, convertedValue);
            }

            return dictionary;
        }
    
        /// <summary>
        /// Converts each element through Minify(object), so nested lists and supported dictionaries
        /// recurse. An element that cannot be converted throws MiniscriptException, which aborts
        /// the whole list.
        /// </summary>
        public static ValList Minify(this IList list)
        {
            var valList = new ValList();
            foreach (var item in list)
            {
                if (!Minify(item, out var outValue))
                {
                    throw new MiniscriptException($"Couldn't minify value {item} of type {item.GetType()}");
                }
                valList.values.Add(outValue);
            }

            return valList;
        }

        /// <summary>
        /// The Type overload always builds a List&lt;T&gt;, so this cast yields that list rather
        /// than null.
        /// </summary>
        public static IList<T> DeMinify<T>(this ValList list)
        {
            return DeMinify(list, typeof(T)) as IList<T>;
        }
        
        /// <summary>
        /// Builds List&lt;innerType&gt; by reflection and de-minifies each element into it. An
        /// element for which DeMinify returns false is logged and skipped. An element of the wrong
        /// value class throws MiniscriptException out of DeMinify, which stops the whole list
        /// rather than skipping that element.
        /// </summary>
        public static IList DeMinify(this ValList list, Type innerType)
        {
            var ret = (IList) Activator.CreateInstance(typeof(List<>).MakeGenericType(innerType));
            foreach (var value in list.values)
            {
                if (!DeMinify(value, innerType, out var output))
                {
                    Debug.LogError($"Unable to de-minify {value} into type {innerType}. Skipping...");
                    continue;
                }

                ret.Add(output);
            }

            return ret;
        }
        
        /// <summary>
        /// Converts through Convert.ChangeType: strings from their text and numbers from their
        /// double value, so the number 2.5 becomes 2.5f as a float, while the string "abc" as a
        /// float throws FormatException. Any other value class throws a plain Exception, which
        /// DeMinify logs and turns into false rather than a script error.
        /// </summary>
        private static T ConvertType<T>(Value val)
        {
            T convertedKey;

            switch (val)
            {
                case ValString valString:
                    convertedKey = (T) Convert.ChangeType(valString.value, typeof(T));
                    break;
                case ValNumber valNumber:
                    convertedKey = (T) Convert.ChangeType(valNumber.DoubleValue(), typeof(T));
                    break;
                default:
                    throw new Exception("Invalid Type Found in Ember ValMap");
            }

            return convertedKey;
        }

        /// <summary>
        /// Same as the string overload, except that each value becomes a ValNumber.
        /// </summary>
        public static ValMap Minify(this Dictionary<string, float> dictionary)
        {
            var map = new ValMap();
            foreach (var key in dictionary.Keys)
            {
                map[key] = new ValNumber(dictionary[key]);
            }

            return map;
        }

        /// <summary>
        /// Written as a hex code, which DeMinifyColor32 reads back.
        /// </summary>
        public static ValString Minify(this Color32 color)
        {
            // X2 writes each channel as two uppercase hex digits in RGBA order, so r=255, g=128,
            // b=0, a=255 becomes "#FF8000FF".
            return new ValString($"#{color.r:X2}{color.g:X2}{color.b:X2}{color.a:X2}");
        }

        /// <summary>
        /// Tries ColorUtility.TryParseHtmlString first, which accepts hex strings and the colour
        /// names that ColorUtility knows. Only if that fails is the text read as a vector of 0 to 1
        /// floats and converted through Color. For example, "(1, 0, 0, 1)" gives opaque red, but
        /// "(1, 0, 0)" leaves w at 0 and so gives fully transparent red.
        /// </summary>
        public static Color32 DeMinifyColor32(this ValString valString)
        {
            if (ColorUtility.TryParseHtmlString(valString.value, out var standardColor))
            {
                // TryParseHtmlString yields a Color, which converts implicitly to Color32 on
                // return.
                return standardColor;
            }

            try
            {
                return (Color32) (Color) DeMinifyVector4(valString);
            }
            catch (MiniscriptException e)
            {
                // Rethrown with both formats named, so the script author learns that neither the
                // hex form nor the vector form matched.
                throw new MiniscriptException("Could not parse " + valString.value + " as a color. It is not a hex code string nor a Vector4.\n" + e.Message);
            }
        }

        /// <summary>
        /// Builds a script view of a spark with three entries: traitNames, a list of camel-cased
        /// trait labels in the spark's order; traits, a map from each label to a trait map made by
        /// Minify(ITrait); and guidInstance. Reads go to these maps. Writes reach the spark only
        /// through the trait maps' own assignOverride callbacks, so each sparkref call builds a
        /// fresh view from the current trait values.
        /// </summary>
        public static ValMap Minify(this Spark spark)
        {
            var sparkMap = new ValMap();
            
            var traits = new ValMap();
            // Lets a script write spark.traits.speed = 5 as a shorthand for writing that trait's
            // value. The new value is sent into the nested trait map rather than replacing the
            // trait map.
            traits.assignOverride = (key, val) =>
            {
                // this is the part that we want to overwrite, and thus let us be able to treat traits as if they were just the trait value
                if (traits.ContainsKey(key))
                {
                    if (!(traits[key.ToString()] is ValMap traitVal))
                    {
                        throw new MiniscriptException($"Cannot set trait {key} value to {val}. Try setting the value directly with [TRAITNAME].value.");
                    }
                    // SetElem on the trait map passes through that map's own assignOverride, so
                    // the value is de-minified into the trait's value type there.
                    traitVal.SetElem(new ValString("value"), val);
                    return true; // told to be silent
                }

                // cannot directly set the trait
                throw new MiniscriptException($"Cannot set trait {key} value to {val}. Try setting the value directly with [TRAITNAME].value.");
            };
            
            var traitNames = new ValListImmutable(); // we set this to immutable because we don't want users to modify the labels as this will break things up streem
            foreach (var trait in spark.Traits)
            {
                // Keys are the camel-cased labels, and traitNames holds the same strings, so
                // scripts can iterate over traitNames and index traits with each name.
                var camelCasedName = trait.Label.ToCamelCase();
                
                traitNames.values.Add(new ValString(camelCasedName));
                traits[camelCasedName] = trait.Minify();
            }
            
            // label aliasing for backwards compat pre traits labels changed too camelCase
            foreach (var trait in spark.Traits)
            {
                // Former labels are aliased in a second pass, after every current label is
                // present, so that a current label always wins over another trait's former label.
                if (trait is not IHaveFormerLabels haveFormerLabelsTrait || haveFormerLabelsTrait.FormerLabels == null)
                    continue;
                var mainTrait = trait.Label.ToCamelCase();
                // The alias maps to the same trait map object, so a write through an old name
                // reaches the same trait as a write through the current name.
                var value = traits[mainTrait];
                for (var i = 0; i < haveFormerLabelsTrait.FormerLabels.Count; i++)
                {
                    var label = haveFormerLabelsTrait.FormerLabels[i];
                    if (string.IsNullOrEmpty(label))
                        continue;
                    var camelCasedLabel = label.ToCamelCase();
                    // An alias is added only where no key exists yet, and it is not added to
                    // traitNames, so listing traits by traitNames shows each trait once.
                    if (!traits.ContainsKey(camelCasedLabel))
                    {
                        traits[camelCasedLabel] = value;
                    }
                }
            }

            sparkMap["traitNames"] = traitNames;
            sparkMap["traits"] = traits;
            sparkMap["guidInstance"] = new ValString(spark.GuidInstance.ToString());
            
            // Rejects writes to the guid. Every other key returns false, so the assignment is
            // stored normally in this map only; the lambda never touches the spark itself.
            sparkMap.assignOverride = (key, value) =>
            {
                if (key == traitNames)
                {
                    throw new MiniscriptException("Cannot modify Trait Names");
                }

                if (key.ToString().Equals("guidInstance"))
                {
                    throw new MiniscriptException("Cannot modify spark Guids");
                }
                return false;
            };
            
            return sparkMap;
        }
        
        public static ValMap Minify(this GameObject go)
        {
            // Describes the object through its transform only; no components or children are
            // included.
            return Minify(go.transform);
        }

        /// <summary>
        /// Position and scale are local to the parent, while rotation comes from eulerAngles, which
        /// is world-space in degrees. The map has no assignOverride, so a script that changes these
        /// numbers does not move the object.
        /// </summary>
        public static ValMap Minify(this Transform t)
        {
            var pos = t.localPosition;
            var rot = t.eulerAngles;
            var scale = t.localScale;

            return new ValMap {
                ["name"] = new ValString(t.name),
                ["posX"] = new ValNumber(pos.x), 
                ["posY"] = new ValNumber(pos.y), 
                ["posZ"] = new ValNumber(pos.z),
                ["rotX"] = new ValNumber(rot.x),
                ["rotY"] = new ValNumber(rot.y),
                ["rotZ"] = new ValNumber(rot.z),
                ["scaleX"] = new ValNumber(scale.x),
                ["scaleY"] = new ValNumber(scale.y),
                ["scaleZ"] = new ValNumber(scale.z)
            };
        }

        /// <summary>
        /// Builds a trait map with guid, label, type (the full name of the wrapped type), isVisible
        /// as 1 or 0, and value when the current value can be converted; otherwise the value key is
        /// missing and a warning is logged. Writes to guid, type and label throw. A write to
        /// isVisible must be the number 0 or 1. A write to value is de-minified and stored on the
        /// trait.
        /// </summary>
        public static ValMap Minify(this ITrait trait)
        {
            var ret = new ValMap
            {
                ["guid"] = new ValString(trait.Guid.ToString()),
                ["label"] = new ValString(trait.Label),
                ["type"] = new ValString(trait.WrappedType.FullName),
                ["isVisible"] = new ValNumber(trait.IsVisible ? 1 : 0)
            };

            if (Minify(trait.ValueObject, out var minifiedValue))
            {
                ret["value"] = minifiedValue;
            }
            else
            {
                Debug.LogWarning($"Failed to minify object {trait.ValueObject} of type {trait.ValueObject?.GetType()}");
            }
            
            // Every key returns true, so assignments never change this map's own entries: after a
            // write to value the trait object changes, but this map keeps the value it was built
            // with, and unknown keys are dropped silently.
            ret.assignOverride = (key, value) =>
            {
                string keyString = key.ToString();
                switch (keyString)
                {
                    case "guid":
                        throw new MiniscriptException("Trait GUID cannot be modified.");
                    case "type":
                        throw new MiniscriptException("Trait Type cannot be modified.");
                    case "label":
                        throw new MiniscriptException("Trait Label cannot be modified.");
                    // The isVisible case needs a number; any other value class matches no case and
                    // is ignored without an error.
                    case "isVisible" when value is ValNumber visibleVal:
                    {
                        if (visibleVal.IntValue() < 0 || visibleVal.IntValue() > 1)
                        {
                            throw new MiniscriptException("Trait isVisible must be a value 1 (true) or 0 (false)");
                        }
                        trait.IsVisible = visibleVal.IntValue() == 1;
                        break;
                    }
                    case "value":
                    {
                        // The target type is the runtime type of the trait's current value. The
                        // mod intrinsic uses trait.WrappedType instead.
                        if (!DeMinify(value, trait.ValueObject.GetType(), out var outputValue))
                        {
                            throw new MiniscriptException($"Failed to deminify {value})");
                        }

                        trait.ValueObject = outputValue;
                        break;
                    }
                }

                // silent mean, do not modify map entries such as adding, 
                // we don't want this because currently they wont show in the
                // serialize function when converting a spark to save (instead, add them to the trait instead.
                return true;
            };
            
            return ret;
        }
        
        /// <summary>
        /// Status names that checkrestquery returns as text: "Waiting" until the response has been
        /// handled, then "Done" for success and failure alike.
        /// </summary>
        private enum RestStatus
        {
            Waiting,
            Done
        }
        
        /// <summary>
        /// Error comes first, which makes it the default value; checkdownloadstatus relies on that
        /// to report an unknown key as "Error".
        /// </summary>
        private enum DownloadStatus
        {
            Error,
            InProgress,
            Complete
        }
        
        /// <summary>
        /// Script-wide variables that outlive any single script run. Strings and numbers live in
        /// separate dictionaries, so the same name can hold one of each.
        /// </summary>
        private static readonly Dictionary<string, string> GlobalStringVars = new Dictionary<string, string>();
        private static readonly Dictionary<string, double> GlobalNumberVars = new Dictionary<string, double>();
        /// <summary>
        /// Keyed by the script's download key; nothing in this class removes an entry, so a key
        /// keeps its last status until it is reused.
        /// </summary>
        private static Dictionary<string, DownloadStatus> downloads = new Dictionary<string, DownloadStatus>();
        /// <summary>
        /// Keyed by the script's request key; entries are only overwritten, never removed, so
        /// checkrestquery keeps answering for a key after it is done.
        /// </summary>
        private static Dictionary<string, RestStatus> activeRestQueries = new Dictionary<string, RestStatus>();
        
        /// <summary>
        /// Registers eight intrinsics by name, each with default parameter values: set, get and
        /// remove for strings and for numbers, plus one to clear each store.
        /// </summary>
        private static void Intrinsics_GlobalVar()
        {
            var setGlobalStringIntrinsic = Intrinsic.Create("SetGlobalString");
            setGlobalStringIntrinsic.AddParam("varName", ValString.empty);
            setGlobalStringIntrinsic.AddParam("value", ValString.empty);
            setGlobalStringIntrinsic.code = Intrinsic_SetGlobalVarString_Function;
            
            var setGlobalNumberIntrinsic = Intrinsic.Create("SetGlobalNumber");
            setGlobalNumberIntrinsic.AddParam("varName", ValString.empty);
            setGlobalNumberIntrinsic.AddParam("value", ValNumber.zero);
            setGlobalNumberIntrinsic.code = Intrinsic_SetGlobalVarNumber_Function;
            
            var getGlobalStringIntrinsic = Intrinsic.Create("GetGlobalString");
            getGlobalStringIntrinsic.AddParam("varName", ValString.empty);
            getGlobalStringIntrinsic.code = Intrinsic_GetGlobalVarString_Function;
            
            var getGlobalNumberIntrinsic = Intrinsic.Create("GetGlobalNumber");
            getGlobalNumberIntrinsic.AddParam("varName", ValString.empty);
            getGlobalNumberIntrinsic.AddParam("value", ValNumber.zero);
            getGlobalNumberIntrinsic.code = Intrinsic_GetGlobalVarNumber_Function;
            
            var removeGlobalStringIntrinsic = Intrinsic.Create("RemoveGlobalString");
            removeGlobalStringIntrinsic.AddParam("varName", ValString.empty);
            removeGlobalStringIntrinsic.code = Intrinsic_RemoveGlobalVarString_Function;
            
            var removeGlobalNumberIntrinsic = Intrinsic.Create("RemoveGlobalNumber");
            removeGlobalNumberIntrinsic.AddParam("varName", ValString.empty);
            removeGlobalNumberIntrinsic.code = Intrinsic_RemoveGlobalVarNumber_Function;
            
            var clearGlobalStringIntrinsic = Intrinsic.Create("ClearGlobalStrings");
            clearGlobalStringIntrinsic.code = Intrinsic_ClearGlobalVarString_Function;
            
            var clearGlobalNumberIntrinsic = Intrinsic.Create("ClearGlobalNumbers");
            clearGlobalNumberIntrinsic.code = Intrinsic_ClearGlobalVarNumber_Function;
        }

        /// <summary>
        /// Both arguments must have the right value class, otherwise the call returns false and
        /// nothing is stored. An existing name is overwritten, so the last write wins.
        /// </summary>
        private static Intrinsic.Result Intrinsic_SetGlobalVarString_Function(
            TAC.Context context, Intrinsic.Result result)
        {
            if (!(context.GetVar("varName") is ValString varName))
            {
                return Intrinsic.Result.False;
            }
            
            if (!(context.GetVar("value") is ValString value))
            {
                return Intrinsic.Result.False;
            }

            if (!GlobalStringVars.ContainsKey(varName.value))
            {
                GlobalStringVars.Add(varName.value, value.value);
            }
            else
            {
                GlobalStringVars[varName.value] = value.value;
            }
            
            return Intrinsic.Result.True;
        }
        
        /// <summary>
        /// Stores the number's double value, so reading it back returns the same double.
        /// </summary>
        private static Intrinsic.Result Intrinsic_SetGlobalVarNumber_Function(
            TAC.Context context, Intrinsic.Result result)
        {
            if (!(context.GetVar("varName") is ValString varName))
            {
                return Intrinsic.Result.False;
            }
            
            if (!(context.GetVar("value") is ValNumber value))
            {
                return Intrinsic.Result.False;
            }

            if (!GlobalNumberVars.ContainsKey(varName.value))
            {
                GlobalNumberVars.Add(varName.value, value.value);
            }
            else
            {
                GlobalNumberVars[varName.value] = value.value;
            }
            
            return Intrinsic.Result.True;
        }
        
        /// <summary>
        /// A missing name returns false rather than an empty string, so a script can tell "not set"
        /// from "" by the result being a number.
        /// </summary>
        private static Intrinsic.Result Intrinsic_GetGlobalVarString_Function(
            TAC.Context context, Intrinsic.Result result)
        {
            if (!(context.GetVar("varName") is ValString varName))
            {
                return Intrinsic.Result.False;
            }

            if (GlobalStringVars.TryGetValue(varName.value, out var value))
            {
                return new Intrinsic.Result(new ValString(value));
            }

            return Intrinsic.Result.False;
        }
        
        /// <summary>
        /// A missing name returns false, which is the number 0, so a stored 0 and a missing name
        /// give the same result.
        /// </summary>
        private static Intrinsic.Result Intrinsic_GetGlobalVarNumber_Function(
            TAC.Context context, Intrinsic.Result result)
        {
            if (!(context.GetVar("varName") is ValString varName))
            {
                return Intrinsic.Result.False;
            }

            if (GlobalNumberVars.TryGetValue(varName.value, out var value))
            {
                return new Intrinsic.Result(new ValNumber(value));
            }

            return Intrinsic.Result.False;
        }
        
        /// <summary>
        /// Returns true whether or not the name existed, because Dictionary.Remove on a missing key
        /// does nothing.
        /// </summary>
        private static Intrinsic.Result Intrinsic_RemoveGlobalVarString_Function(
            TAC.Context context, Intrinsic.Result result)
        {
            if (!(context.GetVar("varName") is ValString varName))
            {
                return Intrinsic.Result.False;
            }
    
            GlobalStringVars.Remove(varName.value);
    
            return Intrinsic.Result.True;
        }
        
        private static Intrinsic.Result Intrinsic_RemoveGlobalVarNumber_Function(
            TAC.Context context, Intrinsic.Result result)
        {
            if (!(context.GetVar("varName") is ValString varName))
            {
                return Intrinsic.Result.False;
            }
    
            GlobalNumberVars.Remove(varName.value);
    
            return Intrinsic.Result.True;
        }
        
        private static Intrinsic.Result Intrinsic_ClearGlobalVarString_Function(
            TAC.Context context, Intrinsic.Result result)
        {
            GlobalStringVars.Clear();
    
            return Intrinsic.Result.True;
        }
        
        private static Intrinsic.Result Intrinsic_ClearGlobalVarNumber_Function(
            TAC.Context context, Intrinsic.Result result)
        {
            GlobalNumberVars.Clear();
    
            return Intrinsic.Result.True;
        }

        /// <summary>
        /// Registers invokeOutput(result) and two shortcuts: invokeSuccess and invokeFailure set
        /// result to 1 or 0 in the call's own context and then run the same function.
        /// </summary>
        private static void Intrinsics_InvokeOutput()
        {
            var invokeOutputFg = Intrinsic.Create("invokeOutput");
            invokeOutputFg.AddParam("result", null);
            invokeOutputFg.code = Intrinsics_InvokeOutput_Function;
            
            var invokeSuccessFg = Intrinsic.Create("invokeSuccess");
            invokeSuccessFg.code = InvokeSuccess;
            
            var invokeFailureFg = Intrinsic.Create("invokeFailure");
            invokeFailureFg.code = InvokeFailure;
            
            Intrinsic.Result InvokeSuccess(TAC.Context context, Intrinsic.Result res)
            {
                context.SetVar("result", new ValNumber(1));
                return Intrinsics_InvokeOutput_Function(context, res);
            }
            
            Intrinsic.Result InvokeFailure(TAC.Context context, Intrinsic.Result res)
            {
                context.SetVar("result", new ValNumber(0));
                return Intrinsics_InvokeOutput_Function(context, res);
            }
        }
        
        /// <summary>
        /// Reads the owner GUID from the root context's variables, or from the current context when
        /// there is no root. A missing or unparsable GUID returns false without notifying anything.
        /// Only the number 1 counts as success, so invokeOutput(2) reports a failure to
        /// EmberParser.
        /// </summary>
        private static Intrinsic.Result Intrinsics_InvokeOutput_Function(TAC.Context context, Intrinsic.Result result)
        {
            if (!(context.GetVar("result") is ValNumber res))
            {
                return Intrinsic.Result.False;
            }

            if (!(context.root?.variables ?? context.variables).TryGetValue("_modifierInstanceOwnerGUID", out var ownerGUID) || 
                !Guid.TryParse(ownerGUID.ToString(), out var guid))
            {
                return Intrinsic.Result.False;
            }

            // The modifier instance that owns the script is told which output fired; 1 means
            // success and any other value means failure.
            EmberParser.Instance.OnOutputInvoked(guid, res.IntValue() == 1);

            return Intrinsic.Result.True;
        }

        /// <summary>
        /// Registers mod(sparkName, traitName, value), which sets a trait's value by spark and
        /// trait name.
        /// </summary>
        private static void Intrinsics_Mod()
        {
            var fg = Intrinsic.Create("mod");
            fg.AddParam("sparkName", ValString.empty);
            fg.AddParam("traitName", ValString.empty);
            fg.AddParam("value", null);
            fg.code = Intrinsic_Mod_Function;
        }
        
        /// <summary>
        /// Resolves the trait, converts the value to the trait's wrapped type and sets it. An
        /// unknown spark or trait, or a failed conversion, returns false and leaves the trait
        /// unchanged. A value of the wrong class throws from DeMinify as a script error.
        /// </summary>
        private static Intrinsic.Result Intrinsic_Mod_Function(TAC.Context context, Intrinsic.Result result)
        {
            // A partial result equal to Intrinsic.Result.False is passed straight back without
            // doing any work.
            if (result == Intrinsic.Result.False)
            {
                return result;
            }

            if (!VerifySparkData(context, out var trait, out var valType))
            {
                return Intrinsic.Result.False;
            }
            
            var varResult = context.GetVar("value");
            
            // The target type is trait.WrappedType, not the runtime type of the current value used
            // by the trait map's assignOverride.
            var success = DeMinify(varResult, valType, out var outputValue);

            if (success)
            {
                trait.SetValue(outputValue);
            }
            
            if (!success)
            {
                return Intrinsic.Result.False;
            }

            return Intrinsic.Result.True;
        }
        
        /// <summary>
        /// Finds the spark whose NameInstance equals sparkName exactly (string == is
        /// case-sensitive), then the trait by label with FindByLabel. Non-string arguments, an
        /// unknown spark or an unknown trait all return false without an error; sparkref instead
        /// throws for an unknown spark.
        /// </summary>
        private static bool VerifySparkData(TAC.Context context, out ITrait trait, out Type valType)
        {
            trait = default;
            valType = default;
            
            var wpValue = context.GetVar("sparkName");
            
            if(!(wpValue is ValString sparkName))
                return false;

            var spark = AssetCache.Instance.LoadedSparks.Find(x => x.NameInstance == sparkName.value);
            
            if (spark == null)
                return false;
            
            wpValue = context.GetVar("traitName");
            
            if(!(wpValue is ValString traitName))
                return false;
                
            
            trait = spark.Traits.FindByLabel(traitName.value);

            if (trait == null)
                return false;

            valType = trait.WrappedType;

            return true;
        }

        /// <summary>
        /// Registers raycast(origin, direction, maxDistance). By default it casts from the world
        /// origin along +z, and maxDistance -1 means no distance limit.
        /// </summary>
        private static void Intrinsics_Physics()
        {
            var raycast = Intrinsic.Create("raycast");
            
            var originValMap = new ValMap();
            originValMap.map.Add(new ValString("x"), new ValNumber(0));
            originValMap.map.Add(new ValString("y"), new ValNumber(0));
            originValMap.map.Add(new ValString("z"), new ValNumber(0));
            
            var directionValMap = new ValMap();
            directionValMap.map.Add(new ValString("x"), new ValNumber(0));
            directionValMap.map.Add(new ValString("y"), new ValNumber(0));
            directionValMap.map.Add(new ValString("z"), new ValNumber(1));
            
            var maxDistance = -1d;

            raycast.AddParam("origin", originValMap);
            raycast.AddParam("direction", directionValMap);
            raycast.AddParam("maxDistance", maxDistance);
            raycast.code = Intrinsic_Physics_Function;
        }

        /// <summary>
        /// Reads origin and direction as {x, y, z} maps and casts a physics ray. It returns an
        /// empty map on a miss, or a map with the hit transform's name and the distance to the hit.
        /// The empty map lets scripts test the result for truth instead of checking for null.
        /// </summary>
        private static Intrinsic.Result Intrinsic_Physics_Function(TAC.Context context, Intrinsic.Result result)
        {
            if (!(context.GetVar("origin") is ValMap valOrigin))
            {
                return Intrinsic.Result.False;
            }
            
            if (!(context.GetVar("direction") is ValMap valDirection))
            {
                return Intrinsic.Result.False;
            }
            
            if (!(context.GetVar("maxDistance") is ValNumber valMaxDistance))
            {
                return Intrinsic.Result.False;
            }
            
            var origin = ValMapToVector3(valOrigin);
            var direction = ValMapToVector3(valDirection);
            var maxDistance = valMaxDistance.FloatValue();
            
            // Ray normalises its direction, so a direction such as {x:0, y:0, z:5} behaves like
            // {x:0, y:0, z:1}.
            var ray = new Ray(origin, direction);
            
            bool hitSomething;
            RaycastHit hit;

            // Mathf.Approximately compares within a very small tolerance, so only -1 itself
            // selects the unlimited raycast; any other value is passed as the distance limit.
            if (Mathf.Approximately(maxDistance, -1))
            {
                hitSomething = Physics.Raycast(ray, out hit);
            }
            else
            {
                hitSomething = Physics.Raycast(ray, out hit, maxDistance);
            }
            

            var raycastHit = new ValMap();
            
            if (!hitSomething)
            {
                return new Intrinsic.Result(raycastHit);
            }

            raycastHit.map.Add(new ValString("name"), new ValString(hit.transform.name));
            raycastHit.map.Add(new ValString("distance"), new ValNumber(hit.distance));

            return new Intrinsic.Result(raycastHit);
        }

        /// <summary>
        /// Needs x, y and z keys and parses each value's text with the invariant culture, so both
        /// numbers and numeric strings such as "1.5" work. Missing keys or unparsable values throw
        /// a script error.
        /// </summary>
        private static Vector3 ValMapToVector3(ValMap map)
        {
            if (!map.ContainsKey("x") || !map.ContainsKey("y") || !map.ContainsKey("z"))
            {
                throw new MiniscriptException($"Invalid param key found in param map: origin");
            }
            if (!float.TryParse(map["x"].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var xVal) || !float.TryParse(map["y"].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var yVal) || !float.TryParse(map["z"].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var zVal))
            {
                throw new MiniscriptException($"Invalid param key value found in param map: origin");
            }

            return new Vector3(xVal, yVal, zVal);
        }

        /// <summary>
        /// Registers restqueryget(url, key, auth, optionalParams). The result is stored later under
        /// key, and checkrestquery reports when it is ready.
        /// </summary>
        private static void Intrinsics_RestQueryGet()
        {
            var fg = Intrinsic.Create("restqueryget");
            fg.AddParam("url", ValString.empty);
            fg.AddParam("key", ValString.empty);
            fg.AddParam("auth", ValString.empty);
            fg.AddParam("optionalParams", null);
            fg.code = Intrinsic_RestGet_Function;
        }

        /// <summary>
        /// Checks that the key is non-empty and the url is a non-empty string, marks the key
        /// Waiting, and adds a Bearer header when auth is a string. String pairs from
        /// optionalParams are merged into the query, and the GET starts without waiting. It returns
        /// "Request Sent" at once; the response map arrives later as a global value under key.
        /// </summary>
        private static Intrinsic.Result Intrinsic_RestGet_Function(TAC.Context context, Intrinsic.Result result)
        {
            var varResult = context.GetVar("key");
            if (varResult == null)
            {
                throw new MiniscriptException("The key is null, this is not allowed");
            }

            // Any value class is accepted as the key through its text, so the number 5 and the
            // string "5" name the same query.
            string key = varResult.ToString();
            if (string.IsNullOrEmpty(key))
            {
                throw new MiniscriptException("Cannot make a request without a lookup key");
            }

            var client = new HttpClient();
            
            var urlVarResult = context.GetVar("url");
            if (!(urlVarResult is ValString url) || string.IsNullOrEmpty(url.value))
            {
                throw new MiniscriptException("Url is not a valid string type or is empty");
            }
            
            
            // Setting Waiting before the request starts lets checkrestquery recognise the key as
            // soon as this call returns. Reusing a key resets it to Waiting, and the new response
            // later replaces the stored result.
            activeRestQueries[key] = RestStatus.Waiting;
            
            
            var authVarResult = context.GetVar("auth");
            if (authVarResult is ValString auth)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", auth.value);
            }

            // A malformed url throws UriFormatException here, which is not caught in this method;
            // by then the key is already marked Waiting.
            var uriBuilder = new UriBuilder(url.value);

            
            var queryString = context.GetVar("optionalParams");
            if (queryString is ValMap queryParams)
            {
                // Existing query parameters in the url are kept and same-named ones are replaced.
                // For example, "?a=1" with {"a":"2","b":"c"} becomes a=2 and b=c. Pairs with a
                // non-string key or value are ignored.
                var queries = HttpUtility.ParseQueryString(uriBuilder.Query);
                foreach (var (key1, value) in queryParams.map)
                {
                    if (key1 is ValString stringKey)
                    {
                        if (value is ValString stringVal)
                        {
                            queries[stringKey.value] = stringVal.value;
                        }
                    }
                }

                uriBuilder.Query = queries.ToString();
            }

            var urlString = uriBuilder.ToString();
            
            // GET is async void, so the request continues on its own; this call cannot report
            // network errors, and those errors end up in the stored result map.
            GET(client, urlString, key);
            
            return new Intrinsic.Result($"Request Sent");
        }
        
        private static void Intrinsics_CheckRestQuery()
        {
            var fg = Intrinsic.Create("checkrestquery");
            fg.AddParam("key", ValString.empty);
            fg.code = Intrinsics_CheckRestQuery_Function;
        }

        /// <summary>
        /// Returns "Waiting" or "Done" for a key that has been used before, and throws for an
        /// unknown key. Done does not mean success; the stored map's isError entry tells which.
        /// </summary>
        private static Intrinsic.Result Intrinsics_CheckRestQuery_Function(TAC.Context context, Intrinsic.Result result)
        {
            var varResult = context.GetVar("key");
            if (varResult == null)
            {
                throw new MiniscriptException("The key provided is null or missing");
            }
            
            string key = varResult.ToString();
            if (!activeRestQueries.ContainsKey(key))
            {
                throw new MiniscriptException($"The provided key {key} is not valid. Did you make a request with this key?");
            }

            return new Intrinsic.Result(activeRestQueries[key].ToString());
        }

        private static void Intrinsics_DownloadFile()
        {
            var fg = Intrinsic.Create("downloadfile");
            fg.AddParam("url", ValString.empty);
            fg.AddParam("key", ValString.empty);
            fg.code = Intrinsic_DownloadFile_Function;
        }
        
        /// <summary>
        /// Starts the download and returns "Download Started" at once; the local file path is
        /// stored later under key, and checkdownloadstatus reports progress.
        /// </summary>
        private static Intrinsic.Result Intrinsic_DownloadFile_Function(TAC.Context context, Intrinsic.Result result)
        {
            DownloadFile(context.GetVar("url").ToString(), context.GetVar("key").ToString());
            return new Intrinsic.Result($"Download Started");
        }

        private static void Intrinsics_ReleaseDownloadFile()
        {
            var fg = Intrinsic.Create("releasedownloadfile");
            fg.AddParam("key", ValString.empty);
            fg.code = Intrinsic_ReleaseDownloadFile_Function;
        }
        
        /// <summary>
        /// Looks up the file path stored under key through EmberParser and deletes that file. It
        /// returns false when the file is not there. The download status and the stored path are
        /// left unchanged.
        /// </summary>
        private static Intrinsic.Result Intrinsic_ReleaseDownloadFile_Function(TAC.Context context, Intrinsic.Result result)
        {
            string key = context.GetVar("key").ToString();

            var path = EmberParser.Instance.GetGlobalVar<string>(key);
            var file = new FileInfo(path);

            if (!file.Exists)
            {
                return Intrinsic.Result.False;
            }
            
            file.Delete();
            
            return Intrinsic.Result.True;
        }

        private static void Intrinsics_CheckDownloadStatus()
        {
            var fg = Intrinsic.Create("checkdownloadstatus");
            fg.AddParam("key", ValString.empty);
            fg.code = Intrinsic_CheckDownloadStatus_Function;
        }

        /// <summary>
        /// Returns the status name "Error", "InProgress" or "Complete". An empty or unknown key
        /// gives "Error", because TryGetValue sets the default on a miss and Error is the enum's
        /// first member.
        /// </summary>
        private static Intrinsic.Result Intrinsic_CheckDownloadStatus_Function(TAC.Context context, Intrinsic.Result result)
        {
            string key = context.GetVar("key")?.ToString();
            var status = DownloadStatus.Error;
            
            if (!string.IsNullOrEmpty(key))
            {
                downloads.TryGetValue(key, out status);
            }

            return new Intrinsic.Result(new ValString(status.ToString()));
        }
        
        private static void Intrinsics_ReadTextFile()
        {
            var fg = Intrinsic.Create("readtextfile");
            fg.AddParam("filepath", ValString.empty);
            fg.code = Intrinsic_ReadTextFile_Function;
        }

        /// <summary>
        /// Reads the whole file at the path the script gives, as one string held in memory. An
        /// empty path or a missing file is a script error.
        /// </summary>
        private static Intrinsic.Result Intrinsic_ReadTextFile_Function(TAC.Context context, Intrinsic.Result result)
        {
            string filepath = context.GetVar("filepath")?.ToString();
            if (string.IsNullOrEmpty(filepath) || !File.Exists(filepath))
            {
                throw new MiniscriptException($"File {filepath} not found");
            }

            return new Intrinsic.Result(new ValString(File.ReadAllText(filepath)));
        }

        /// <summary>
        /// Registers restquerypost(key, url, auth, data, optionalParams). optionalParams defaults
        /// to an empty map, so the form always exists and holds at least the file part.
        /// </summary>
        private static void Intrinsics_RestQueryPost()
        {
            var fg = Intrinsic.Create("restquerypost");
            fg.AddParam("key", ValString.empty);
            fg.AddParam("url", ValString.empty);
            fg.AddParam("auth", ValString.empty);
            fg.AddParam("data", ValString.empty);
            fg.AddParam("optionalParams", new ValMap());
            fg.code = Intrinsic_RestQueryPost_Function;
        }

        /// <summary>
        /// Validates the inputs and marks the key the same way restqueryget does. It then sends
        /// data as a text/plain file part named after the temp file, inside a multipart form.
        /// String pairs from optionalParams go into the url query, and every pair also becomes a
        /// form field. The response is stored under key as with GET.
        /// </summary>
        private static Intrinsic.Result Intrinsic_RestQueryPost_Function(TAC.Context context, Intrinsic.Result result)
        {
            var varResult = context.GetVar("key");
            if (varResult == null)
            {
                throw new MiniscriptException("The key is null, this is not allowed");
            }

            string key = varResult.ToString();
            if (string.IsNullOrEmpty(key))
            {
                throw new MiniscriptException("Cannot make a request without a lookup key");
            }

            var client = new HttpClient();
            
            var urlVarResult = context.GetVar("url");
            if (!(urlVarResult is ValString url) || string.IsNullOrEmpty(url.value))
            {
                throw new MiniscriptException("Url is not a valid string type or is empty");
            }
            
            
            activeRestQueries[key] = RestStatus.Waiting;
            
            
            var authVarResult = context.GetVar("auth");
            if (authVarResult is ValString auth)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", auth.value);
            }

            var uriBuilder = new UriBuilder(url.value);

            
            var queryString = context.GetVar("optionalParams");
            if (queryString is ValMap queryParams)
            {
                var queries = HttpUtility.ParseQueryString(uriBuilder.Query);
                foreach (var (key1, value) in queryParams.map)
                {
                    if (key1 is ValString stringKey)
                    {
                        if (value is ValString stringVal)
                        {
                            queries[stringKey.value] = stringVal.value;
                        }
                    }
                }

                uriBuilder.Query = queries.ToString();
            }

            var jsonString = context.GetVar("data")?.ToString();
            var textPath = Path.Combine(Path.GetTempPath(), "text.txt");
            // The data text is written to a fixed temp file and read back as bytes; the file's
            // name is also the file name sent in the form.
            File.WriteAllText(textPath, jsonString);

            var fileContent = new ByteArrayContent(File.ReadAllBytes(textPath));
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("text/plain");

            // Every optionalParams entry, including non-string values, becomes a form field using
            // its text.
            var content = GenerateFormContent(context.GetVar("optionalParams") as ValMap, fileContent, Path.GetFileName(textPath));
            var urlString = uriBuilder.ToString();
            
            POST(client, urlString, content, key);
            
            return new Intrinsic.Result($"Request Sent");
        }


        /// <summary>
        /// Awaits the response and stores it. Any exception, such as no network or a time-out, is
        /// caught here, because an exception that escapes an async void method cannot be caught by
        /// the caller; it is recorded through SetRestQueryFailed so the query still ends as Done.
        /// </summary>
        private static async void GET(HttpClient client, string url, string key)
        {
            try
            {
                var response = await client.GetAsync(url);
                await ConvertResponseToValMap(response, key);
            }
            catch (Exception e)
            {
                SetRestQueryFailed(key, e);
            }
        }

        /// <summary>
        /// Same flow as GET, with a POST of the prepared form content.
        /// </summary>
        private static async void POST(HttpClient client, string url, HttpContent content, string key)
        {
            try
            {
                var response = await client.PostAsync(url, content);
                await ConvertResponseToValMap(response, key);
            }
            catch (Exception e)
            {
                SetRestQueryFailed(key, e);
            }
        }

        /// <summary>
        /// A request that throws (no network, a time-out) still ends its query, with the failure
        /// as its error, so scripts polling the status finish.
        /// </summary>
        private static void SetRestQueryFailed(string key, Exception exception)
        {
            // The failure map has error and isError but no statusCode, unlike the maps for HTTP
            // error responses, so scripts should check isError before reading statusCode.
            var resMap = new ValMap();
            resMap["error"] = new ValString(exception.Message);
            resMap["isError"] = new ValNumber(1);
            EmberParser.Instance.SetGlobalValue(key, resMap);
            // Done is set after the result map is stored, so a script that sees Done can read the
            // result straight away.
            activeRestQueries[key] = RestStatus.Done;
        }

        /// <summary>
        /// Builds a multipart form with fixed field names, a languageCode of "En", and the status
        /// field taken from publishTarget, followed by the file part.
        /// </summary>
        private static HttpContent GenerateFormContent(string moduleId, string name, string type,
            HttpContent fileContent, string fileName, string publishTarget)
        {
            var formData = new MultipartFormDataContent();
            formData.Add(new StringContent(moduleId), "moduleId");
            formData.Add(new StringContent(name), "name");
            formData.Add(new StringContent(type), "type");
            formData.Add(new StringContent("En"), "languageCode");
            formData.Add(new StringContent(publishTarget), "status");
            formData.Add(fileContent, "file", fileName);

            return formData;
        }
        
        /// <summary>
        /// Each map entry becomes a string field whose name is the key's text; the file part comes
        /// last, under the name "file".
        /// </summary>
        private static HttpContent GenerateFormContent(ValMap formData, HttpContent fileContent, string filename)
        {
            var httpFormData = new MultipartFormDataContent();
            foreach (var (key, value) in formData.map)
            {
                httpFormData.Add(new StringContent(value.ToString()), key.ToString());
            }
            
            httpFormData.Add(fileContent, "file", filename);

            return httpFormData;
        }

        /// <summary>
        /// Reads the body as text. A non-success status stores the body as error; a success stores
        /// the parsed or raw body under content. Both gain isError (1 or 0) and statusCode, which
        /// is the HttpStatusCode name such as "OK" or "NotFound". The map is then stored under key
        /// and the query marked Done.
        /// </summary>
        private static async Task ConvertResponseToValMap(HttpResponseMessage response, string key)
        {
            var content = await response.Content.ReadAsStringAsync();
            
            var resMap = new ValMap();

            bool isError = !response.IsSuccessStatusCode;
            if (isError)
            {
                resMap["error"] = new ValString(content);
            }
            else
            {
                // This replaces resMap with the new map, so isError and statusCode below are added
                // next to content in that map.
                resMap = ConvertJsonToValmap(content);
            }

            resMap["isError"] = new ValNumber(isError ? 1 : 0);
            resMap["statusCode"] = new ValString(response.StatusCode.ToString());
                        
            EmberParser.Instance.SetGlobalValue(key, resMap);
            activeRestQueries[key] = RestStatus.Done;
        }

        /// <summary>
        /// Marks the key InProgress and downloads the url. A non-success status ends as Error and
        /// writes no file. Otherwise the body is written to a randomly named file in
        /// Application.temporaryCachePath, keeping the extension of the url path, so
        /// ".../photo.png?v=2" yields a name ending in ".png". The path is then stored under key
        /// and the status set to Complete. Any exception ends as Error with no path stored.
        /// </summary>
        private static async void DownloadFile(string url, string key)
        {
            downloads[key] = DownloadStatus.InProgress;
            
            // The using declaration disposes the client when the method finishes, after every
            // await.
            using var client = new HttpClient();
            try
            {
                var response = await client.GetAsync(url);
                // An error page is not the file: the download ends as an error.
                if (!response.IsSuccessStatusCode)
                {
                    downloads[key] = DownloadStatus.Error;
                    return;
                }

                var uri = new UriBuilder(url);
                // Only the url path is used to find the extension, so query strings and fragments
                // do not leak into the file name.
                var info = new FileInfo(uri.Path);

                string filePath = Path.Combine(Application.temporaryCachePath, Path.GetRandomFileName() + info.Extension);
                var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
                await using (stream)
                {
                    await response.Content.CopyToAsync(stream);
                    EmberParser.Instance.SetGlobalValue(key, new ValString(filePath));
                    downloads[key] = DownloadStatus.Complete;
                }
            }
            catch (Exception)
            {
                downloads[key] = DownloadStatus.Error;
            }
        }
        
        // There is no JSON module for startforward Miniscript, so we have to do all this
        private static ValMap ConvertJsonToValmap(string json)
        {
            // Places the result under "content": a JSON object becomes nested maps, while text
            // that JObject.Parse rejects stays raw. A body that is valid JSON but has an array
            // root, such as "[1,2]", also ends up as raw text, because JObject.Parse accepts only
            // objects.
            var map = new ValMap();

            try
            {
                JObject jObject = JObject.Parse(json); // fails if it string isn't valid JSON
                map["content"] = ConvertJObjectToMap(jObject);
            }
            catch
            {
                map["content"] = new ValString(json);
            }

            return map;
        }

        /// <summary>
        /// Converts each property: nested objects become maps, arrays become index-keyed maps, and
        /// every other token becomes a string through Value&lt;string&gt;(), so {"n": 3} gives n as
        /// the string "3" and scripts must convert numbers themselves.
        /// </summary>
        private static ValMap ConvertJObjectToMap(JObject jObject)
        {
            var map = new ValMap();
            foreach (var property in jObject.Properties())
            {
                switch (property.Value)
                {
                    case JObject subObject:
                        map[property.Name] = ConvertJObjectToMap(subObject);
                        break;
                    case JArray subArray:
                        map[property.Name] = ConvertJArrayToMap(subArray);
                        break;
                    default:
                        map[property.Name] = new ValString(property.Value.Value<string>());
                        break;
                }
            }

            return map;
        }

        /// <summary>
        /// Arrays become maps with string index keys, not lists, so [10, [1, 2]] becomes {"0":"10",
        /// "1":{"0":"1", "1":"2"}} and scripts index them with "0", "1" and so on.
        /// </summary>
        private static ValMap ConvertJArrayToMap(JArray array)
        {
            var arrayMap = new ValMap();
            for (var i = 0; i < array.Count; i++)
            {
                var value = array[i];
                var key = i.ToString();
                switch (value)
                {
                    case JObject subObject:
                        arrayMap[key] = ConvertJObjectToMap(subObject);
                        break;
                    case JArray subArray:
                        arrayMap[key] = ConvertJArrayToMap(subArray);
                        break;
                    default:
                        arrayMap[key] = new ValString(value.Value<string>());
                        break;
                }
            }

            return arrayMap;
        }

        private static void Intrinsics_SparkRef()
        {
            var sparkRef = Intrinsic.Create("sparkref");
            sparkRef.AddParam("sparkName", ValString.empty);
            sparkRef.code = Intrinsic_SparkRef_Function;
        }

        /// <summary>
        /// Returns a fresh spark map built from the spark's current trait values. A non-string name
        /// returns false, while an unknown name throws a script error, unlike mod, which returns
        /// false for an unknown spark.
        /// </summary>
        private static Intrinsic.Result Intrinsic_SparkRef_Function(TAC.Context context, Intrinsic.Result result)
        {
            var varResult = context.GetVar("sparkName");

            if (!(varResult is ValString sparkName))
            {
                return Intrinsic.Result.False;
            }

            var spark = AssetCache.Instance.LoadedSparks.Find(x => x.NameInstance == sparkName.value);

            if (spark == null)
            {
                throw new MiniscriptException($"Could not find spark {sparkName.value}");
            }

            return new Intrinsic.Result(spark.Minify());
        }

        /// <summary>
        /// Guards DefineIntrinsics so the intrinsics are created only once in the process.
        /// </summary>
        private static bool _intrinsicsDefined = false;
        /// <summary>
        /// Registers every intrinsic in this class. Only the first call does anything, so callers
        /// may call it before each script setup without registering duplicates.
        /// </summary>
        public static void DefineIntrinsics()
        {
            if (_intrinsicsDefined)
                return;
            _intrinsicsDefined = true;
            
            Intrinsics_Mod();
            Intrinsics_Physics();
            Intrinsics_InvokeOutput();
            Intrinsics_SparkRef();
            Intrinsics_RestQueryGet();
            Intrinsics_CheckRestQuery();
            Intrinsics_DownloadFile();
            Intrinsics_CheckDownloadStatus();
            Intrinsics_ReadTextFile();
            Intrinsics_ReleaseDownloadFile();
            Intrinsics_RestQueryPost();
            Intrinsics_GlobalVar();
        }
    }
}
