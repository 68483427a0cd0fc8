// Stand-in for the Unity engine's AssetBundle. The real bundle is art built in the engine's editor;
// this one reads the placeholder text format that src/Assets/zalrario is written in, one entry a
// line, '#' for comments:
//   shader <name> <prop>:<Texture|Color|Vector|Float|Range>[=<default>] ...
//   material <name> <shader> [<prop>=<value> ...]
//   prefab <asset path> <Component> <child>/<Component> <Component>.<field>=<value> ...
// A value is a number (or x,y,z,w), true/false, an enum member or text; @name is a material or
// prefab of the same bundle (@a,@b a list, which also fills an EffectList); a Transform field
// takes a child object's name, made under the prefab. A prefab's name is its file name. As in Unity,
// the stream a bundle is loaded from backs it: LoadAsset fails once that stream is closed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, GameObject> m_prefabsByPath = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Object> m_objectsByName = new Dictionary<string, Object>(StringComparer.Ordinal);
        private Stream m_stream;

        /// <summary>Null, with an error logged, when the stream is not a readable bundle.</summary>
        public static AssetBundle LoadFromStream(Stream stream)
        {
            AssetBundle bundle = new AssetBundle { m_stream = stream };
            try
            {
                List<string[]> prefabLines = new List<string[]>();
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, false, 1024, true))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (line.Length == 0 || line[0] == '#') continue;
                        string[] tokens = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (tokens[0] == "shader") bundle.AddShader(tokens);
                        else if (tokens[0] == "material") bundle.AddMaterial(tokens);
                        else if (tokens[0] == "prefab") { bundle.AddPrefab(tokens[1]); prefabLines.Add(tokens); }
                        else throw new InvalidDataException("Unknown entry: " + line);
                    }
                }
                // Components and fields come second, so a prefab may name one written further down.
                foreach (string[] tokens in prefabLines) bundle.FillPrefab(tokens);
            }
            catch (Exception exception)
            {
                Debug.LogError("AssetBundle could not be read: " + exception.Message);
                Destroy(bundle);
                return null;
            }
            return bundle;
        }

        /// <summary>As in Unity, the asset paths in lower case.</summary>
        public string[] GetAllAssetNames()
        {
            List<string> names = new List<string>();
            foreach (string path in m_prefabsByPath.Keys) names.Add(path.ToLowerInvariant());
            return names.ToArray();
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!m_stream.CanRead) throw new ObjectDisposedException("AssetBundle stream", "The stream this bundle was loaded from is closed.");
            // Only prefabs can be loaded, and only by their full asset path in any letter case;
            // Unity's LoadAsset also returns a bundle's materials and shaders and, by default,
            // finds an asset by its file name alone.
            return m_prefabsByPath.TryGetValue(name, out GameObject prefab) ? prefab as T : null;
        }

        private void AddShader(string[] tokens)
        {
            Shader shader = new Shader(tokens[1]);
            for (int i = 2; i < tokens.Length; i++)
            {
                string[] nameAndRest = tokens[i].Split(':');
                string[] typeAndDefault = nameAndRest[1].Split('=');
                ShaderPropertyType type = (ShaderPropertyType)Enum.Parse(typeof(ShaderPropertyType), typeAndDefault[0]);
                shader.AddProperty(nameAndRest[0], type, typeAndDefault.Length > 1 ? ParseVector(typeAndDefault[1]) : default(Vector4));
            }
            m_objectsByName[shader.name] = shader;
        }

        private void AddMaterial(string[] tokens)
        {
            Material material = new Material((Shader)m_objectsByName[tokens[2]]) { name = tokens[1] };
            for (int i = 3; i < tokens.Length; i++)
            {
                string[] pair = tokens[i].Split('=');
                Vector4 value = ParseVector(pair[1]);
                ShaderPropertyType type = material.shader.GetPropertyType(material.shader.FindProperty(pair[0]));
                if (type == ShaderPropertyType.Color) material.SetColor(pair[0], value);
                else if (type == ShaderPropertyType.Vector) material.SetVector(pair[0], value);
                else material.SetFloat(pair[0], value.x);
            }
            m_objectsByName[material.name] = material;
        }

        private void AddPrefab(string path)
        {
            GameObject prefab = new GameObject(Path.GetFileNameWithoutExtension(path)) { m_isAsset = true };
            m_prefabsByPath.Add(path, prefab);
            m_objectsByName[prefab.name] = prefab;
        }

        private void FillPrefab(string[] tokens)
        {
            GameObject prefab = m_prefabsByPath[tokens[1]];
            for (int i = 2; i < tokens.Length; i++)
            {
                int equals = tokens[i].IndexOf('=');
                if (equals < 0)
                {
                    int slash = tokens[i].LastIndexOf('/');
                    GameObject owner = slash < 0 ? prefab : Child(prefab, tokens[i].Substring(0, slash)).gameObject;
                    owner.AddComponent(FindComponentType(tokens[i].Substring(slash + 1)));
                    continue;
                }
                string target = tokens[i].Substring(0, equals);
                int dot = target.LastIndexOf('.');
                Component component = prefab.GetComponent(FindComponentType(target.Substring(0, dot)));
                SetMember(prefab, component, target.Substring(dot + 1), tokens[i].Substring(equals + 1));
            }
        }

        private void SetMember(GameObject prefab, Component component, string member, string text)
        {
            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(member, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null) { field.SetValue(component, ParseValue(prefab, field.FieldType, text)); return; }
                PropertyInfo property = type.GetProperty(member, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
                if (property != null) { property.SetValue(component, ParseValue(prefab, property.PropertyType, text)); return; }
            }
            throw new InvalidDataException(component.GetType().Name + " has no member " + member);
        }

        private object ParseValue(GameObject prefab, Type type, string text)
        {
            if (type == typeof(Transform)) return Child(prefab, text);
            if (type == typeof(EffectList))
            {
                List<EffectList.EffectData> effects = new List<EffectList.EffectData>();
                foreach (string item in text.Split(',')) effects.Add(new EffectList.EffectData { m_prefab = (GameObject)Reference(item) });
                return new EffectList { m_effectPrefabs = effects.ToArray() };
            }
            if (type.IsArray)
            {
                string[] items = text.Split(',');
                IList array = Array.CreateInstance(type.GetElementType(), items.Length);
                for (int i = 0; i < items.Length; i++) array[i] = ParseValue(prefab, type.GetElementType(), items[i]);
                return array;
            }
            if (typeof(Object).IsAssignableFrom(type)) return Reference(text);
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type == typeof(string)) return text;
            if (type == typeof(Vector3)) { Vector4 v = ParseVector(text); return new Vector3(v.x, v.y, v.z); }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private Object Reference(string text)
        {
            if (!text.StartsWith("@", StringComparison.Ordinal) || !m_objectsByName.TryGetValue(text.Substring(1), out Object obj))
                throw new InvalidDataException("Unknown reference " + text);
            return obj;
        }

        private static Transform Child(GameObject prefab, string name)
        {
            Transform child = prefab.transform.Find(name);
            if (child != null) return child;
            child = new GameObject(name).transform;
            child.SetParent(prefab.transform);
            return child;
        }

        private static Vector4 ParseVector(string text)
        {
            string[] parts = text.Split(',');
            float[] values = new float[4];
            for (int i = 0; i < parts.Length && i < 4; i++) values[i] = float.Parse(parts[i], CultureInfo.InvariantCulture);
            return new Vector4(values[0], values[1], values[2], values[3]);
        }

        private static readonly Dictionary<string, Type> ComponentTypes = new Dictionary<string, Type>(StringComparer.Ordinal);

        /// <summary>A component type by its name, from any loaded assembly, as a script reference resolves in Unity.</summary>
        private static Type FindComponentType(string name)
        {
            if (ComponentTypes.TryGetValue(name, out Type found)) return found;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException exception) { types = exception.Types; }
                foreach (Type type in types)
                    if (type != null && type.Name == name && typeof(Component).IsAssignableFrom(type)) { ComponentTypes[name] = type; return type; }
            }
            throw new InvalidDataException("Unknown component " + name);
        }
    }
}
