namespace ZalmeTro.Video
{
    /// <summary>
    /// H.264 NAL unit types (nal_unit_type, bits 0-4 of the NAL header)
    /// </summary>
    public enum NalUnitType : byte
    {
        CodedSliceNonIDR = 1,
        CodedSliceIDR = 5,
        SEI = 6,
        SPS = 7,
        PPS = 8
    }
}
