// Stand-in for Basler's pylon C .NET API (PylonC.NET), written for machines without the pylon
// runtime; it emulates cameras. This file: the GenApi calls on an emulated camera's node map.
using System;

namespace PylonC.NET
{
    public static class GenApi
    {
        public static NODE_HANDLE NodeMapGetNode(NODEMAP_HANDLE hMap, string name)
        {
            return Emu.Call(() =>
            {
                Node node;
                Emu.Get<Camera>(hMap).Nodes.TryGetValue(name, out node);
                return node == null ? new NODE_HANDLE() : Emu.Make<NODE_HANDLE>(node);
            });
        }

        public static string NodeGetName(NODE_HANDLE hNode) { return Emu.Call(() => Get(hNode).Name); }

        public static string NodeGetDisplayName(NODE_HANDLE hNode) { return Emu.Call(() => Get(hNode).DisplayName); }

        public static EGenApiNodeType NodeGetType(NODE_HANDLE hNode) { return Emu.Call(() => Get(hNode).Type); }

        public static EGenApiNameSpace NodeGetNameSpace(NODE_HANDLE hNode)
        {
            // The namespace is always Standard in this stub, whatever the node; the real pylon
            // call reports each node's own namespace, Standard or Custom. The node handle is still
            // looked up, so an invalid handle fails here as it would there.
            return Emu.Call(() => { Get(hNode); return EGenApiNameSpace.Standard; });
        }

        public static bool NodeIsAvailable(NODE_HANDLE hNode) { return Emu.Call(() => Get(hNode).IsAvailable); }

        public static bool NodeIsReadable(NODE_HANDLE hNode) { return Emu.Call(() => Get(hNode).IsReadable); }

        public static bool NodeIsWritable(NODE_HANDLE hNode) { return Emu.Call(() => Get(hNode).IsWritable); }

        public static string NodeToString(NODE_HANDLE hNode) { return Emu.Call(() => Get(hNode).ToText()); }

        public static void NodeFromString(NODE_HANDLE hNode, string value) { Emu.Call(() => Get(hNode).FromText(value)); }

        /// <summary>The handler is called with the node's handle whenever the node's value changes.</summary>
        public static NODE_CALLBACK_HANDLE NodeRegisterCallback(NODE_HANDLE hNode, NodeCallbackHandler handler)
        {
            return Emu.Call(() =>
            {
                if (handler == null) Emu.Fail("No callback handler.", "Pass a NodeCallbackHandler.");
                NodeCallback callback = new NodeCallback { Node = Get(hNode), Handler = handler };
                callback.Node.Callbacks.Add(callback);
                return Emu.Make<NODE_CALLBACK_HANDLE>(callback);
            });
        }

        public static void NodeDeregisterCallback(NODE_HANDLE hNode, NODE_CALLBACK_HANDLE hCallback)
        {
            Emu.Call(() => { Get(hNode).Callbacks.Remove(Emu.Get<NodeCallback>(hCallback)); });
        }

        public static uint CategoryGetNumFeatures(NODE_HANDLE hNode)
        {
            return Emu.Call(() => (uint)Typed(hNode, EGenApiNodeType.Category).Items.Count);
        }

        public static NODE_HANDLE CategoryGetFeatureByIndex(NODE_HANDLE hNode, uint index)
        {
            return Emu.Call(() => Item(Typed(hNode, EGenApiNodeType.Category), index));
        }

        public static bool BooleanGetValue(NODE_HANDLE hNode) { return Emu.Call(() => (bool)Typed(hNode, EGenApiNodeType.BooleanNode).Read()); }

        public static void BooleanSetValue(NODE_HANDLE hNode, bool value) { Emu.Call(() => Typed(hNode, EGenApiNodeType.BooleanNode).Write(value)); }

        public static long IntegerGetValue(NODE_HANDLE hNode) { return Emu.Call(() => (long)Typed(hNode, EGenApiNodeType.IntegerNode).Read()); }

        public static void IntegerSetValue(NODE_HANDLE hNode, long value) { Emu.Call(() => Typed(hNode, EGenApiNodeType.IntegerNode).Write(value)); }

        public static long IntegerGetMin(NODE_HANDLE hNode) { return Emu.Call(() => Readable(hNode, EGenApiNodeType.IntegerNode).Min); }

        public static long IntegerGetMax(NODE_HANDLE hNode) { return Emu.Call(() => Readable(hNode, EGenApiNodeType.IntegerNode).Max); }

        public static long IntegerGetInc(NODE_HANDLE hNode) { return Emu.Call(() => Readable(hNode, EGenApiNodeType.IntegerNode).Inc); }

        public static double FloatGetValue(NODE_HANDLE hNode) { return Emu.Call(() => (double)Typed(hNode, EGenApiNodeType.FloatNode).Read()); }

        public static void FloatSetValue(NODE_HANDLE hNode, double value) { Emu.Call(() => Typed(hNode, EGenApiNodeType.FloatNode).Write(value)); }

        public static double FloatGetMin(NODE_HANDLE hNode) { return Emu.Call(() => Readable(hNode, EGenApiNodeType.FloatNode).FMin); }

        public static double FloatGetMax(NODE_HANDLE hNode) { return Emu.Call(() => Readable(hNode, EGenApiNodeType.FloatNode).FMax); }

        public static uint EnumerationGetNumEntries(NODE_HANDLE hNode)
        {
            return Emu.Call(() => (uint)Typed(hNode, EGenApiNodeType.EnumerationNode).Items.Count);
        }

        public static NODE_HANDLE EnumerationGetEntryByIndex(NODE_HANDLE hNode, uint index)
        {
            return Emu.Call(() => Item(Typed(hNode, EGenApiNodeType.EnumerationNode), index));
        }

        public static string EnumerationEntryGetSymbolic(NODE_HANDLE hNode)
        {
            return Emu.Call(() => (string)Typed(hNode, EGenApiNodeType.EnumEntry).Value);
        }

        public static void CommandExecute(NODE_HANDLE hNode) { Emu.Call(() => Execute(Get(hNode))); }

        public static string GetLastErrorMessage() { return Emu.LastMessage ?? ""; }

        public static string GetLastErrorDetail() { return Emu.LastDetail ?? ""; }

        internal static void Execute(Node node)
        {
            node.Expect(EGenApiNodeType.CommandNode);
            if (!node.IsWritable) Emu.Fail("Node '" + node.Name + "' is not writable.", "AccessException thrown in node '" + node.Name + "' while calling 'Execute()'");
            node.Command();
        }

        private static Node Get(NODE_HANDLE hNode) { return Emu.Get<Node>(hNode); }

        private static Node Typed(NODE_HANDLE hNode, EGenApiNodeType type)
        {
            Node node = Get(hNode);
            node.Expect(type);
            return node;
        }

        private static Node Readable(NODE_HANDLE hNode, EGenApiNodeType type)
        {
            Node node = Typed(hNode, type);
            node.Read();
            return node;
        }

        private static NODE_HANDLE Item(Node node, uint index)
        {
            if (index >= node.Items.Count) Emu.Fail("Index " + index + " is out of range.", "Node '" + node.Name + "' has " + node.Items.Count + " items.");
            return Emu.Make<NODE_HANDLE>(node.Items[(int)index]);
        }
    }
}
