public partial class NetworkScene {

    private class DestroyObjectPacket {
        public int id { get; set; }
        /// <summary>
        /// Every component id under the destroyed object; receivers destroy each one still indexed.
        /// </summary>
        public int[] componentIds { get; set; }
    }

}
