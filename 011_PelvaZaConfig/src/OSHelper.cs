/*
 * Reads a Layers collection as a tree of operating-system layers and edits that tree by rewriting
 * layer conditions. Each public static method builds a fresh helper and runs _Initialize to
 * rebuild the parent and child maps from the current conditions, then answers from those maps;
 * nothing is kept between calls. A layer with no condition inherits from the default layer. A
 * layer whose condition equals its own OS value is a top-level parent, and an OR condition lists
 * the OS layers that inherit from its layer. SetInheritLayer and AddToParentCondition move a layer
 * by changing these conditions and calling MarkChanged.
 */
using System;
using System.Collections.Generic;

namespace PelvaZa.Config
{
    public class OSHelper
    {
        private Layers _layers = null;
        /// <summary>
        /// Becomes true only when _Initialize gets through every layer without leaving early or
        /// throwing.
        /// </summary>
        private bool _fValidOsConfig = false;

        /// <summary>
        /// Keys are the layers that others can inherit from, each with its list of inheriting
        /// layers.
        /// </summary>
        private Dictionary<Layer, List<Layer>> _dictChildLayers = new Dictionary<Layer, List<Layer>>();
        /// <summary>
        /// Maps each inheriting layer to the layer it inherits from.
        /// </summary>
        private Dictionary<Layer, Layer> _dictParentLayer = new Dictionary<Layer, Layer>();

        private OSHelper(Layers layers)
        {
            _layers = layers;
        }

        private void _Initialize()
        {
            try
            {
                // State is reset first. Any exception below is swallowed by the catch and leaves
                // the configuration invalid.
                _fValidOsConfig = false;
                _dictChildLayers.Clear();
                _dictParentLayer.Clear();

                foreach (Layer layer in _layers)
                {
                    // The layer named Default is registered as a parent key through DefaultLayer
                    // rather than the loop variable, and Garrario is skipped entirely.
                    if (layer.Name == "Default")
                    {
                        _dictChildLayers[_layers.DefaultLayer] = new List<Layer>();
                        continue;
                    }

                    if (layer.Name == "Garrario")
                    {
                        continue;
                    }

                    List<string> lOsNames = new List<string>();
                    lOsNames.AddRange(Enum.GetNames(typeof(LayerOSCondition.OSValue)));
                    // Every other layer must be named after an OSValue member; otherwise
                    // initialization stops and the configuration stays invalid.
                    if (!lOsNames.Contains(layer.Name))
                    {
                        return;
                    }

                    LayerOSCondition.OSValue eOSValue = (LayerOSCondition.OSValue)Enum.Parse(typeof(LayerOSCondition.OSValue), layer.Name);

                    if (layer.Condition == null)
                    {
                        // A layer with no condition inherits from the default layer. The
                        // ContainsKey check keeps a layer already linked as an OR member of an
                        // earlier layer where it is.
                        if (!_dictParentLayer.ContainsKey(layer))
                        {
                            if (!_dictChildLayers.ContainsKey(_layers.DefaultLayer))
                            {
                                _dictChildLayers.Add(_layers.DefaultLayer, new List<Layer>());
                            }

                            _dictChildLayers[_layers.DefaultLayer].Add(layer);
                            _dictParentLayer[layer] = _layers.DefaultLayer;
                        }
                        continue;
                    }
                    else if (layer.Condition is LayerOSCondition &&
                        (layer.Condition as LayerOSCondition).Value == eOSValue.ToString() &&
                        layer.Condition.Op == LayerCondition.Operator.Equal)
                    {
                        // A condition equal to the layer's own OS value makes a top-level layer
                        // that inherits from nothing but can have children.
                        _dictChildLayers.Add(layer, new List<Layer>());
                    }
                    else if (layer.Condition is LayerBoolCondition &&
                        (layer.Condition as LayerBoolCondition).Op == LayerCondition.Operator.OR)
                    {
                        _dictChildLayers.Add(layer, new List<Layer>());

                        LayerBoolCondition lCondition = layer.Condition as LayerBoolCondition;
                        // Each member other than the layer's own OS value names a layer that
                        // inherits from this one. For example, layer A with condition A OR B OR C
                        // gets children B and C. A member that is not an OS condition makes the
                        // cast throw, which the catch turns into an invalid result.
                        foreach (LayerOSCondition lOSCondition in lCondition.Conditions)
                        {
                            if (lOSCondition.Value != eOSValue.ToString())
                            {
                                // A name with no matching layer adds neither a child nor a
                                // parent link.
                                Layer lLayer = _layers[lOSCondition.Value];
                                if (lLayer != null)
                                {
                                    _dictChildLayers[layer].Add(lLayer);
                                    _dictParentLayer[lLayer] = layer;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Any other condition shape makes the configuration invalid.
                        return;
                    }
                }

                _fValidOsConfig = true;
            }
            catch
            {
            }
        }

        public static bool IsValidOsConfig(Layers layers)
        {
            OSHelper lHelper = new OSHelper(layers);
            lHelper._Initialize();

            return lHelper._fValidOsConfig;
        }

        public static List<Layer> GetNonInheritedLayers(Layers layers, Layer layer)
        {
            OSHelper lHelper = new OSHelper(layers);
            lHelper._Initialize();

            List<Layer> lRet = new List<Layer>();

            // Returns every parent key except the given layer. On an invalid configuration the
            // maps are only partly built.
            foreach (Layer l in lHelper._dictChildLayers.Keys)
            {
                if (l != layer)
                {
                    lRet.Add(l);
                }
            }
            return lRet;
        }

        public static bool DoesInherit(Layers layers, Layer layer)
        {
            OSHelper lHelper = new OSHelper(layers);
            lHelper._Initialize();

            // Order matters here: the default layer never inherits, even on an invalid
            // configuration, and a null layer counts as inheriting only on a valid one.
            if (layer == lHelper._layers.DefaultLayer)
            {
                return false;
            }

            if (!lHelper._fValidOsConfig)
            {
                return false;
            }

            if (layer == null)
            {
                return true;
            }

            if (lHelper._dictParentLayer.ContainsKey(layer))
            {
                return true;
            }

            return false;
        }

        public static Layer GetInheritLayer(Layers layers, Layer layer)
        {
            OSHelper lHelper = new OSHelper(layers);
            lHelper._Initialize();

            if (!lHelper._fValidOsConfig)
            {
                return null;
            }

            // A null layer maps to the default layer.
            if (layer == null)
            {
                return layers.DefaultLayer;
            }

            if (lHelper._dictParentLayer.ContainsKey(layer))
            {
                return lHelper._dictParentLayer[layer];
            }

            return null;
        }

        public static void SetInheritLayer(Layers layers, Layer layer, Layer inheritLayer)
        {
            OSHelper lHelper = new OSHelper(layers);
            lHelper._Initialize();

            if (!lHelper._fValidOsConfig)
            {
                return;
            }

            // First the layer is detached from its current parent by dropping both map entries
            // and, when that parent has a condition, removing the OR member that names this layer.
            if (lHelper._dictParentLayer.ContainsKey(layer))
            {
                Layer lOldInheritLayer = lHelper._dictParentLayer[layer];
                lHelper._dictParentLayer.Remove(layer);
                lHelper._dictChildLayers[lOldInheritLayer].Remove(layer);

                if (lOldInheritLayer.Condition != null)
                {
                    foreach (LayerOSCondition c in (lOldInheritLayer.Condition as LayerBoolCondition).Conditions)
                    {
                        if (c.Value == layer.Name)
                        {
                            (lOldInheritLayer.Condition as LayerBoolCondition).Conditions.Remove(c);
                            lHelper._layers.MarkChanged();
                            break;
                        }
                    }
                }
            }

            // A null target makes the layer top-level again: its condition becomes equal to its
            // own OS value, and it gets an empty child list.
            if (inheritLayer == null)
            {
                layer.Condition = new LayerOSCondition(LayerCondition.Operator.Equal, layer.OSValue);
                lHelper._layers.MarkChanged();
                lHelper._dictChildLayers[layer] = new List<Layer>();
                return;
            }

            // Any earlier entry for this layer was removed above, so Add does not meet a duplicate
            // key.
            lHelper._dictParentLayer.Add(layer, inheritLayer);

            if (!lHelper._dictChildLayers.ContainsKey(inheritLayer))
            {
                lHelper._dictChildLayers.Add(inheritLayer, new List<Layer>());
            }
            lHelper._dictChildLayers[inheritLayer].Add(layer);

            // Layers inheriting from the moved layer are handed to the new parent, so no layer
            // ends up inheriting through a chain. For example, moving A under Default while B and
            // C inherit from A makes B and C inherit from Default too.
            if (lHelper._dictChildLayers.ContainsKey(layer))
            {
                foreach (Layer childLayer in lHelper._dictChildLayers[layer])
                {
                    lHelper._dictParentLayer[childLayer] = inheritLayer;
                    lHelper._dictChildLayers[inheritLayer].Add(childLayer);
                    AddToParentCondition(lHelper._layers, childLayer, inheritLayer);
                }
                lHelper._dictChildLayers.Remove(layer);
            }

            AddToParentCondition(lHelper._layers, layer, inheritLayer);
        }

        /// <summary>
        /// Makes layer inherit from parentLayer by clearing the layer's own condition and, unless
        /// the parent is the default layer, adding an Equal condition on the layer's OS value to
        /// the parent's condition. A parent with no condition simply takes the new condition. A
        /// parent with a single OS condition is wrapped into an OR that holds the old condition and
        /// the new one; for example, parent P with condition P and layer L becomes P OR L.
        /// </summary>
        public static void AddToParentCondition(Layers layers, Layer layer, Layer parentLayer)
        {
            if (parentLayer == layer)
                return;

            layer.Condition = null;
            layers.MarkChanged();
            if (parentLayer == layers.DefaultLayer)
                return;

            LayerOSCondition c = new LayerOSCondition(LayerCondition.Operator.Equal, layer.OSValue);
            if (parentLayer.Condition == null)
            {
                parentLayer.Condition = c;
                return;
            }
            LayerBoolCondition boolCond;
            if (parentLayer.Condition is LayerBoolCondition)
                boolCond = (LayerBoolCondition)parentLayer.Condition;
            else if (parentLayer.Condition is LayerOSCondition)
            {
                boolCond = new LayerBoolCondition(LayerCondition.Operator.OR);
                boolCond.Conditions.Add(parentLayer.Condition);
                parentLayer.Condition = boolCond;
            }
            else
                throw new ArgumentException( "parent layer is not setup correctly" );

            // check for duplicates
            foreach (LayerOSCondition sub in boolCond.Conditions)
            {
                // An identical member is not added twice.
                if (sub.Value == c.Value && sub.Op == c.Op)
                    return;
            }
            boolCond.Conditions.Add(c);
        }
    }
}
