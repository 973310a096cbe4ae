#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace ZENTANOR.GRPC {

  /// <summary>
  /// Holder for reflection information generated from zentanor.proto
  /// </summary>
  public static class ZentanorReflection {
    #region Descriptor
    /// <summary>File descriptor for zentanor.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the instance cached by the static constructor without rebuilding it, so every
      // caller and every thread gets the same object. If the constructor threw, reading this
      // property raises TypeInitializationException rather than returning null.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only once, at the end of the static constructor. Nothing shown reassigns it, so
    /// after type initialization it always holds the descriptor built from the bytes below.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime runs this type initializer at most once, with its own locking, before Descriptor
    /// is first read, so no lazy or locked code is needed. The order is fixed: the bytes must be
    /// decoded before the descriptor can be built from them. If either step throws, the type stays
    /// unusable for the life of the process, and each later access raises
    /// TypeInitializationException with the first error as its inner exception.
    /// </summary>
    static ZentanorReflection() {
      // string.Concat joins the literal chunks in order into one Base64 string, and
      // Convert.FromBase64String turns it into the serialized descriptor bytes. Changing,
      // reordering or dropping any chunk changes those bytes. If the joined text is no longer
      // valid Base64, for example because its length is no longer a multiple of four,
      // FromBase64String throws FormatException inside the type initializer. The decoded bytes
      // must also agree with the type and property lists passed on the next statement.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CglwcmMucHJvdG8iVgoRQWRkUm9ib3RUYXNrUmVwbHkSDgoGc3RhdHVzGAEg",
            "ASgJEjEKFnNpbXVsYXRpb25fcmVzdWx0X2RhdGEYAiABKAsyES5TaW11bGF0",
            "aW9uUmVzdWx0Il8KE0FkZFJvYm90VGFza1JlcXVlc3QSCgoCaWQYASABKAkS",
            "GQoKcm9ib3RfdGFzaxgCIAEoCzIFLlRhc2sSIQoOcm9ib3Rfc2V0dGluZ3MY",
            "AyABKAsyCS5TZXR0aW5ncyI7ChNHZXRSb2JvdERhdGFSZXF1ZXN0EgoKAmlk",
            "GAEgASgJEhgKEGV4Y2x1ZGVfZ2VvbWV0cnkYAiABKAgioQIKEUdldFJvYm90",
            "RGF0YVJlcGx5Eg4KBnN0YXR1cxgBIAEoCRIaCgpyb2JvdF9kYXRhGAIgASgL",
            "MgYuUm9ib3QSIQoOcm9ib3Rfc2V0dGluZ3MYAyABKAsyCS5TZXR0aW5ncxIh",
            "Cgl2YXJpYWJsZXMYBCABKAsyDi5WYXJpYWJsZUFycmF5EiMKDWF4aXNfcG9z",
            "aXRpb24YBSABKAsyDC5Kb2ludFRhcmdldBIeCgp0b29sX2ZyYW1lGAYgASgL",
            "MgouTWF0cml4NHg0EiAKDGZsYW5nZV9mcmFtZRgHIAEoCzIKLk1hdHJpeDR4",
            "NBIzChVyb2JvdF90cmFuc2Zvcm1hdGlvbnMYCCADKAsyFC5UcmFuc2Zvcm1h",
            "dGlvbkFycmF5InQKHUdldFNpbXVsYXRlZFJvYm90U3RhdGVSZXF1ZXN0EgoK",
            "AmlkGAEgASgJEhgKEG5vcm1hbGl6ZWRfc3RhdGUYAiABKAISFQoNc3RyZWFt",
            "X3VwZGF0ZRgDIAEoCBIWCg5vbWl0X3ZhcmlhYmxlcxgEIAEoCCK+AQoNUm9i",
            "b3RGZWVkYmFjaxIOCgZzdGF0dXMYASABKAkSJAoOaGVhcnRiZWF0X2RhdGEY",
            "AiABKAsyCi5IZWFydGJlYXRIABInChByb2JvdF9zdGF0ZV9kYXRhGAMgASgL",
            "MgsuUm9ib3RTdGF0ZUgAEiIKDXNldHRpbmdzX2RhdGEYBCABKAsyCS5TZXR0",
            "aW5nc0gAEhoKCXBpbmdfZGF0YRgFIAEoCzIFLlBpbmdIAEIOCgxkYXRhX3Bh",
            "Y2thZ2UiZwoPU2V0dXBSb2JvdFJlcGx5Eg4KBnN0YXR1cxgBIAEoCRIKCgJp",
            "ZBgCIAEoCRIVCg1saWNlbnNlX3N0YXRlGAMgASgJEiEKDnJvYm90X3NldHRp",
            "bmdzGAQgASgLMgkuU2V0dGluZ3MiXQoRU2V0dXBSb2JvdFJlcXVlc3QSEQoJ",
            "Y2xpZW50X2lkGAEgASgJEhgKEHNvZnR3YXJlX3ZlcnNpb24YAiABKAkSGwoL",
            "cm9ib3Rfc2V0dXAYAyABKAsyBi5Sb2JvdCIrCh1TdWJzY3JpYmVSb2JvdEZl",
            "ZWRiYWNrUmVxdWVzdBIKCgJpZBgBIAEoCSJEChNVcGRhdGVWYXJpYWJsZVJl",
            "cGx5EgoKAmlkGAEgAygJEiEKCXZhcmlhYmxlcxgCIAMoCzIOLlZhcmlhYmxl",
            "QXJyYXkiOwoVVXBkYXRlVmFyaWFibGVSZXF1ZXN0EgoKAmlkGAEgASgJEhYK",
            "A3ZhchgCIAEoCzIJLlZhcmlhYmxlIuEBCgZBY3Rpb24SKwoTc2V0X3Zhcmlh",
            "YmxlX2FjdGlvbhgBIAEoCzIMLlNldFZhcmlhYmxlSAASNAoYd2FpdF9mb3Jf",
            "dmFyaWFibGVfYWN0aW9uGAIgASgLMhAuV2FpdEZvclZhcmlhYmxlSAASHAoL",
            "aG9sZF9hY3Rpb24YAyABKAsyBS5Ib2xkSAASHAoLcGluZ19hY3Rpb24YBCAB",
            "KAsyBS5QaW5nSAASKQoSaW5zZXJ0X2NvZGVfYWN0aW9uGAUgASgLMgsuSW5z",
            "ZXJ0Q29kZUgAQg0KC2FjdGlvbl9ub2RlIkMKCkF4aXNNb3Rpb24SFwoEZGF0",
            "YRgBIAEoCzIJLk1ldGFEYXRhEhwKBnRhcmdldBgCIAEoCzIMLkpvaW50VGFy",
            "Z2V0Il4KBEJhc2USHQoJYmFzZV90eXBlGAEgASgOMgouRnJhbWVUeXBlEiYK",
            "CmJhc2VfZnJhbWUYAiABKAsyEi5DYXJ0ZXNpYW5Qb3NpdGlvbhIPCgdiYXNl",
            "X2lkGAMgASgJIsQBChFDYXJ0ZXNpYW5Qb3NpdGlvbhIcCgZtYXRyaXgYASAB",
            "KAsyCi5NYXRyaXg0eDRIABIXCgVldWxlchgCIAEoCzIGLkV1bGVySAASHwoC",
            "Y3MYAyABKAsyES5Db29yZGluYXRlU3lzdGVtSAASJgoJcmVmZXJlbmNlGAQg",
            "ASgOMhMuQ2FydGVzaWFuUmVmZXJlbmNlEhoKBnBhcmVudBgFIAEoCzIKLk1h",
            "dHJpeDR4NBIKCgJpZBgGIAEoCUIHCgVmcmFtZSKfAQoPQ2FydGVzaWFuVGFy",
            "Z2V0EiQKCHBvc2l0aW9uGAEgASgLMhIuQ2FydGVzaWFuUG9zaXRpb24SDwoH",
            "cG9zdHVyZRgCIAEoCRINCgVzcGVlZBgDIAMoAhIUCgxhY2NlbGVyYXRpb24Y",
            "BCADKAISHAoUZXh0ZXJuYWxfYXhpc192YWx1ZXMYBSADKAISEgoKcmVkdW5k",
            "YW5jeRgGIAEoAiJMCg5DaXJjdWxhck1vdGlvbhIXCgRkYXRhGAEgASgLMgku",
            "TWV0YURhdGESIQoHdGFyZ2V0cxgCIAMoCzIQLkNhcnRlc2lhblRhcmdldCJg",
            "ChBDb29yZGluYXRlU3lzdGVtEhgKBm9yaWdpbhgBIAEoCzIILlZlY3RvcjMS",
            "GAoGeF9heGlzGAIgASgLMgguVmVjdG9yMxIYCgZ5X2F4aXMYAyABKAsyCC5W",
            "ZWN0b3IzIs0DCgtDdXN0b21Sb2JvdBIdCgtheGlzX2NlbnRlchgBIAMoCzII",
            "LlZlY3RvcjMSIAoOYXhpc19kaXJlY3Rpb24YAiADKAsyCC5WZWN0b3IzEhIK",
            "CmF4aXNfc3BlZWQYAyADKAISFgoOYXhpc19yYW5nZV9taW4YBCADKAISFgoO",
            "YXhpc19yYW5nZV9tYXgYBSADKAISEQoEbmFtZRgGIAEoCUgAiAEBEhcKCnNo",
            "b3J0X25hbWUYByABKAlIAYgBARIbCghnZW9tZXRyeRgIIAMoCzIJLlBvbHlN",
            "ZXNoEiAKB3Jvb3RfY3MYCSABKAsyCi5NYXRyaXg0eDRIAogBARIiCglmbGFu",
            "Z2VfY3MYCiABKAsyCi5NYXRyaXg0eDRIA4gBARIfChJwcmVzZXRfcm9ib3Rf",
            "Y2xhc3MYCyABKAlIBIgBARIkChdraW5lbWF0aWNzX3NvbHZlcl9jbGFzcxgM",
            "IAEoCUgFiAEBQgcKBV9uYW1lQg0KC19zaG9ydF9uYW1lQgoKCF9yb290X2Nz",
            "QgwKCl9mbGFuZ2VfY3NCFQoTX3ByZXNldF9yb2JvdF9jbGFzc0IaChhfa2lu",
            "ZW1hdGljc19zb2x2ZXJfY2xhc3MiBQoDRW5kImcKBUV1bGVyEgkKAXgYASAB",
            "KAISCQoBeRgCIAEoAhIJCgF6GAMgASgCEgkKAWEYBCABKAISCQoBYhgFIAEo",
            "AhIJCgFjGAYgASgCEhwKBmZvcm1hdBgHIAEoDjIMLkV1bGVyRm9ybWF0ItkC",
            "CgxFeHRlcm5hbEF4aXMSLQoSZXh0ZXJuYWxfYXhpc190eXBlGAEgASgOMhEu",
            "RXh0ZXJuYWxBeGlzVHlwZRIMCgRuYW1lGAIgASgJEhIKCnNob3J0X25hbWUY",
            "AyABKAkSEQoJcmFuZ2VfbWluGAQgAygCEhEKCXJhbmdlX21heBgFIAMoAhIN",
            "CgVzcGVlZBgGIAMoAhIfCgtvcmllbnRhdGlvbhgHIAMoCzIKLk1hdHJpeDR4",
            "NBIkCghwb3NpdGlvbhgIIAEoCzISLkNhcnRlc2lhblBvc2l0aW9uEhsKCGdl",
            "b21ldHJ5GAkgAygLMgkuUG9seU1lc2gSFwoEZGF0YRgKIAEoCzIJLk1ldGFE",
            "YXRhEicKGnByZXNldF9leHRlcm5hbF9heGlzX2NsYXNzGAsgASgJSACIAQFC",
            "HQobX3ByZXNldF9leHRlcm5hbF9heGlzX2NsYXNzImwKBEZsb3cSHwoMaWZf",
            "ZWxzZV9mbG93GAIgASgLMgcuSWZFbHNlSAASHAoKd2hpbGVfZmxvdxgDIAEo",
            "CzIGLldoaWxlSAASGAoIZW5kX2Zsb3cYBCABKAsyBC5FbmRIAEILCglmbG93",
            "X25vZGUiGQoJSGVhcnRiZWF0EgwKBGJlYXQYASABKAUiFwoESG9sZBIPCgdo",
            "b2xkX21zGAEgASgCIlcKBklmRWxzZRIcCgljb25kaXRpb24YASABKAsyCS5W",
            "YXJpYWJsZRIWCgdpZl90cnVlGAIgASgLMgUuVGFzaxIXCghpZl9mYWxzZRgD",
            "IAEoCzIFLlRhc2siLgoKSW5zZXJ0Q29kZRIMCgRjb2RlGAEgAygJEhIKCmlz",
            "X2NvbW1lbnQYAiABKAgiMgoESW50NBIJCgF4GAEgASgFEgkKAXkYAiABKAUS",
            "CQoBehgDIAEoBRIJCgF3GAQgASgFImUKC0pvaW50VGFyZ2V0EhMKC2F4aXNf",
            "dmFsdWVzGAEgAygCEg0KBXNwZWVkGAIgAygCEhQKDGFjY2VsZXJhdGlvbhgD",
            "IAMoAhIcChRleHRlcm5hbF9heGlzX3ZhbHVlcxgEIAMoAiJGCglMSU5Nb3Rp",
            "b24SFwoEZGF0YRgBIAEoCzIJLk1ldGFEYXRhEiAKBnRhcmdldBgCIAEoCzIQ",
            "LkNhcnRlc2lhblRhcmdldCLbAQoJTWF0cml4NHg0EgsKA20xMRgBIAEoAhIL",
            "CgNtMTIYAiABKAISCwoDbTEzGAMgASgCEgsKA20xNBgEIAEoAhILCgNtMjEY",
            "BSABKAISCwoDbTIyGAYgASgCEgsKA20yMxgHIAEoAhILCgNtMjQYCCABKAIS",
            "CwoDbTMxGAkgASgCEgsKA20zMhgKIAEoAhILCgNtMzMYCyABKAISCwoDbTM0",
            "GAwgASgCEgsKA200MRgNIAEoAhILCgNtNDIYDiABKAISCwoDbTQzGA8gASgC",
            "EgsKA200NBgQIAEoAiJuCgRNZXNoEhQKBWZhY2VzGAEgAygLMgUuSW50NBIa",
            "Cgh2ZXJ0aWNlcxgCIAMoCzIILlZlY3RvcjMSGQoHbm9ybWFscxgDIAMoCzII",
            "LlZlY3RvcjMSGQoKbWVzaF9jb2xvchgEIAEoCzIFLkludDQiZgoITWV0YURh",
            "dGESCgoCaWQYASABKAkSIQoEZGF0YRgCIAMoCzITLk1ldGFEYXRhLkRhdGFF",
            "bnRyeRorCglEYXRhRW50cnkSCwoDa2V5GAEgASgJEg0KBXZhbHVlGAIgASgJ",
            "OgI4ASKuAQoNTW90aW9uQ29tbWFuZBIiCgtheGlzX21vdGlvbhgBIAEoCzIL",
            "LkF4aXNNb3Rpb25IABIqCg9jaXJjdWxhcl9tb3Rpb24YAiABKAsyDy5DaXJj",
            "dWxhck1vdGlvbkgAEiAKCnB0cF9tb3Rpb24YAyABKAsyCi5QVFBNb3Rpb25I",
            "ABIgCgpsaW5fbW90aW9uGAQgASgLMgouTElOTW90aW9uSABCCQoHY29tbWFu",
            "ZCK4AQoLTW90aW9uR3JvdXASKwoRbW90aW9uX2dyb3VwX3R5cGUYASABKA4y",
            "EC5Nb3Rpb25Hcm91cFR5cGUSIAoIY29tbWFuZHMYAiADKAsyDi5Nb3Rpb25D",
            "b21tYW5kEhUKDWludGVycG9sYXRpb24YAyABKAkSDwoHdG9vbF9pZBgEIAEo",
            "CRIZCgpyb2JvdF9iYXNlGAUgASgLMgUuQmFzZRIXCgRkYXRhGAYgASgLMgku",
            "TWV0YURhdGEiKAoEUGluZxIPCgdwYXlsb2FkGAEgASgJEg8KB3RpbWVfbXMY",
            "AiABKAMidAoIUG9seU1lc2gSFQoGbWVzaGVzGAEgAygLMgUuTWVzaBIkChVj",
            "b2xsaXNpb25fY29udmV4X2h1bGwYAiADKAsyBS5NZXNoEh0KCXRyYW5zZm9y",
            "bRgDIAEoCzIKLk1hdHJpeDR4NBIMCgRuYW1lGAQgASgJIkYKCVBUUE1vdGlv",
            "bhIXCgRkYXRhGAEgASgLMgkuTWV0YURhdGESIAoGdGFyZ2V0GAIgASgLMhAu",
            "Q2FydGVzaWFuVGFyZ2V0IqIDCgVSb2JvdBIcChJwcmVzZXRfcm9ib3RfY2xh",
            "c3MYASABKAlIABIkCgxjdXN0b21fcm9ib3QYAiABKAsyDC5DdXN0b21Sb2Jv",
            "dEgAEhoKEnJvYm90X2RyaXZlcl9jbGFzcxgDIAEoCRITCgtmcmllbmRseV9p",
            "ZBgEIAEoCRIzCg90b29sX2RpY3Rpb25hcnkYBSADKAsyGi5Sb2JvdC5Ub29s",
            "RGljdGlvbmFyeUVudHJ5EhsKDGluaXRpYWxfYmFzZRgGIAEoCzIFLkJhc2US",
            "JQoSY29sbGlzaW9uX2dlb21ldHJ5GAcgAygLMgkuUG9seU1lc2gSJAoNZXh0",
            "ZXJuYWxfYXhlcxgIIAMoCzINLkV4dGVybmFsQXhpcxIgCg1jZWxsX2dlb21l",
            "dHJ5GAkgASgLMgkuUG9seU1lc2gSFwoEZGF0YRgKIAEoCzIJLk1ldGFEYXRh",
            "GjwKE1Rvb2xEaWN0aW9uYXJ5RW50cnkSCwoDa2V5GAEgASgJEhQKBXZhbHVl",
            "GAIgASgLMgUuVG9vbDoCOAFCDAoKcm9ib3RfZGF0YSLXBAoKUm9ib3RTdGF0",
            "ZRIjCg1heGlzX3Bvc2l0aW9uGAEgASgLMgwuSm9pbnRUYXJnZXQSMwoVcm9i",
            "b3RfdHJhbnNmb3JtYXRpb25zGAIgAygLMhQuVHJhbnNmb3JtYXRpb25BcnJh",
            "eRIWCg50b29scGF0aF9pbmRleBgDIAEoAhIPCgd0b29sX2lkGAQgASgJEh4K",
            "CnRvb2xfZnJhbWUYBSABKAsyCi5NYXRyaXg0eDQSHgoKcm9vdF9mcmFtZRgG",
            "IAEoCzIKLk1hdHJpeDR4NBIgCgxmbGFuZ2VfZnJhbWUYByABKAsyCi5NYXRy",
            "aXg0eDQSEgoKYXhpc19hbGFybRgIIAMoCBIbChNleHRlcm5hbF9heGlzX2Fs",
            "YXJtGAkgAygIEi0KCXZhcmlhYmxlcxgKIAMoCzIaLlJvYm90U3RhdGUuVmFy",
            "aWFibGVzRW50cnkSIwoEZGF0YRgLIAMoCzIVLlJvYm90U3RhdGUuRGF0YUVu",
            "dHJ5EhsKE2Nvbm5lY3Rpb25fZmVlZGJhY2sYDCABKAkSDwoHdGFza19pZBgN",
            "IAEoCRISCgpjb21tYW5kX2lkGA4gASgJEhAKCHJvYm90X2lkGA8gASgJEhwK",
            "BnN0YXR1cxgQIAEoDjIMLlJvYm90U3RhdHVzGkAKDlZhcmlhYmxlc0VudHJ5",
            "EgsKA2tleRgBIAEoCRIdCgV2YWx1ZRgCIAEoCzIOLlZhcmlhYmxlQXJyYXk6",
            "AjgBGisKCURhdGFFbnRyeRILCgNrZXkYASABKAkSDQoFdmFsdWUYAiABKAk6",
            "AjgBIoUBCghTZXR0aW5ncxI+ChNzZXR0aW5nc19kaWN0aW9uYXJ5GAEgAygL",
            "MiEuU2V0dGluZ3MuU2V0dGluZ3NEaWN0aW9uYXJ5RW50cnkaOQoXU2V0dGlu",
            "Z3NEaWN0aW9uYXJ5RW50cnkSCwoDa2V5GAEgASgJEg0KBXZhbHVlGAIgASgJ",
            "OgI4ASIrCgtTZXRWYXJpYWJsZRIcCgluZXdfc3RhdGUYASABKAsyCS5WYXJp",
            "YWJsZSIsCgtQcm9ncmFtRmlsZRIMCgRuYW1lGAEgASgJEg8KB2NvbnRlbnQY",
            "AiABKAkiqQEKEFNpbXVsYXRpb25SZXN1bHQSMQoSc2ltdWxhdGlvbl9yZXN1",
            "bHRzGAEgAygLMhUuU2ltdWxhdGlvblJlc3VsdFVuaXQSEAoIaXNfdmFsaWQY",
            "AiABKAgSDAoEdGltZRgDIAEoAhIMCgRjb2RlGAQgASgJEhcKBGRhdGEYBSAB",
            "KAsyCS5NZXRhRGF0YRIbCgVmaWxlcxgGIAMoCzIMLlByb2dyYW1GaWxlIqEC",
            "ChRTaW11bGF0aW9uUmVzdWx0VW5pdBITCgtheGlzX3ZhbHVlcxgBIAMoAhIc",
            "Cghwb3NpdGlvbhgCIAEoCzIKLk1hdHJpeDR4NBIMCgR0aW1lGAMgASgCEhEK",
            "CWNvbGxpc2lvbhgEIAMoCBITCgtzaW5ndWxhcml0eRgFIAMoCBISCgpvdXRv",
            "ZnJlYWNoGAYgAygIEhwKFGV4dGVybmFsX2F4aXNfdmFsdWVzGAcgAygCEiAK",
            "GGV4dGVybmFsX2F4aXNfb3V0b2ZyZWFjaBgIIAMoCBIcChRpbnRlcnBvbGF0",
            "aW9uX2ZhY3RvchgJIAEoAhIKCgJpZBgKIAEoCRINCgVhbGFybRgLIAEoCBIT",
            "Cgttb3Rpb25fdHlwZRgMIAEoCSJlCgRUYXNrEh0KB3BheWxvYWQYASADKAsy",
            "DC5UYXNrUGF5bG9hZBIXCgR0eXBlGAIgASgOMgkuVGFza1R5cGUSDAoEbmFt",
            "ZRgDIAEoCRIXCgRkYXRhGAQgASgLMgkuTWV0YURhdGEifwoLVGFza1BheWxv",
            "YWQSGgoJZmxvd190YXNrGAEgASgLMgUuRmxvd0gAEikKEW1vdGlvbl9ncm91",
            "cF90YXNrGAIgASgLMgwuTW90aW9uR3JvdXBIABIeCgthY3Rpb25fdGFzaxgD",
            "IAEoCzIHLkFjdGlvbkgAQgkKB3BheWxvYWQiqAEKBFRvb2wSHQoJdG9vbF90",
            "eXBlGAEgASgOMgouRnJhbWVUeXBlEh8KA3RjcBgCIAEoCzISLkNhcnRlc2lh",
            "blBvc2l0aW9uEg8KB3Rvb2xfaWQYAyABKAkSIAoNdG9vbF9nZW9tZXRyeRgF",
            "IAEoCzIJLlBvbHlNZXNoEhsKE3Rvb2xfcm9ib3RfdmFyaWFibGUYBiABKAlK",
            "BAgEEAVSCnRvb2xfc3RhdGUiOQoTVHJhbnNmb3JtYXRpb25BcnJheRIiCg50",
            "cmFuc2Zvcm1hdGlvbhgBIAMoCzIKLk1hdHJpeDR4NCJyCghWYXJpYWJsZRIR",
            "Cgdib29sZWFuGAEgASgISAASEAoGc2luZ2xlGAIgASgCSAASEQoHaW50ZWdl",
            "chgDIAEoBUgAEg4KBHRleHQYBCABKAlIABIMCgRuYW1lGAUgASgJQhAKDnZh",
            "cmlhYmxlX3ZhbHVlIi0KDVZhcmlhYmxlQXJyYXkSHAoJdmFyaWFibGVzGAEg",
            "AygLMgkuVmFyaWFibGUiKgoHVmVjdG9yMxIJCgF4GAEgASgCEgkKAXkYAiAB",
            "KAISCQoBehgDIAEoAiIxCg9XYWl0Rm9yVmFyaWFibGUSHgoLYXdhaXRfc3Rh",
            "dGUYASABKAsyCS5WYXJpYWJsZSI6CgVXaGlsZRIcCgljb25kaXRpb24YASAB",
            "KAsyCS5WYXJpYWJsZRITCgRib2R5GAIgASgLMgUuVGFzaypiCghBeGlzTmFt",
            "ZRIGCgJBMRAAEgYKAkEyEAESBgoCQTMQAhIGCgJBNBADEgYKAkE1EAQSBgoC",
            "QTYQBRIGCgJBNxAGEgYKAkUxEAcSBgoCRTIQCBIGCgJFMxAJEgYKAkU0EAoq",
            "PAoSQ2FydGVzaWFuUmVmZXJlbmNlEgwKCEFCU09MVVRFEAASDAoIUkVMQVRJ",
            "VkUQARIKCgZQQVJFTlQQAiouCgtFdWxlckZvcm1hdBIHCgNaWVgQABINCglB",
            "WElTQU5HTEUQARIHCgNSUFkQAip4ChBFeHRlcm5hbEF4aXNUeXBlEg8KC0xJ",
            "TkVBUl9SQUlMEAASEQoNTElORUFSX0RPVUJMRRABEhEKDUxJTkVBUl9UUklQ",
            "TEUQAhIRCg1ST1RBUllfU0lOR0xFEAMSEQoNUk9UQVJZX0RPVUJMRRAEEgcK",
            "A0FHVhAFKiQKCUZyYW1lVHlwZRIJCgVGSVhFRBAAEgwKCEVYVEVSTkFMEAEq",
            "LgoPTW90aW9uR3JvdXBUeXBlEgYKAkNQEAASBwoDUFRQEAESCgoGU1BMSU5F",
            "EAIqLgoLUm9ib3RTdGF0dXMSCAoESURMRRAAEgoKBkFDVElWRRABEgkKBUVS",
            "Uk9SEAIqhQEKCFRhc2tUeXBlEhEKDVNJTVVMQVRFX1RBU0sQABIQCgxFWEVD",
            "VVRFX1RBU0sQARImCiJFWEVDVVRFX09OX1NJTVVMQVRJT05fU1VDQ0VTU19U",
            "QVNLEAISHQoZU0lNVUxBVEVfQU5EX0VYRUNVVEVfVEFTSxADEg0KCUNPTlRB",
            "SU5FUhAEMrQDCh1QYXJhbWV0cmljUm9ib3RDb250cm9sU2VydmljZRIyCgpT",
            "ZXR1cFJvYm90EhIuU2V0dXBSb2JvdFJlcXVlc3QaEC5TZXR1cFJvYm90UmVw",
            "bHkSOAoMQWRkUm9ib3RUYXNrEhQuQWRkUm9ib3RUYXNrUmVxdWVzdBoSLkFk",
            "ZFJvYm90VGFza1JlcGx5EkoKFlN1YnNjcmliZVJvYm90RmVlZGJhY2sSHi5T",
            "dWJzY3JpYmVSb2JvdEZlZWRiYWNrUmVxdWVzdBoOLlJvYm90RmVlZGJhY2sw",
            "ARJFChZHZXRTaW11bGF0ZWRSb2JvdFN0YXRlEh4uR2V0U2ltdWxhdGVkUm9i",
            "b3RTdGF0ZVJlcXVlc3QaCy5Sb2JvdFN0YXRlEj4KDlVwZGF0ZVZhcmlhYmxl",
            "EhYuVXBkYXRlVmFyaWFibGVSZXF1ZXN0GhQuVXBkYXRlVmFyaWFibGVSZXBs",
            "eRI4CgxHZXRSb2JvdERhdGESFC5HZXRSb2JvdERhdGFSZXF1ZXN0GhIuR2V0",
            "Um9ib3REYXRhUmVwbHkSGAoIU2VuZFBpbmcSBS5QaW5nGgUuUGluZ0ILqgII",
            "UFJDLkdSUENiBnByb3RvMw=="));
      // FromGeneratedCode parses the bytes and pairs the descriptor's declarations, by position,
      // with the CLR information given here. The empty dependency array means every type the
      // descriptor refers to must resolve inside this file. The first array lists eight enum types
      // in declaration order. The null that follows means there are no extensions. The last array
      // holds 54 message entries in declaration order. Each entry has a CLR type, its parser, one
      // property name per field in field order, oneof names, then nested enums, extensions and
      // nested types. Types are written with global:: because this namespace declares its own Task
      // and Action messages. Those would otherwise hide the System types with the same names.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::ZENTANOR.GRPC.AxisName), typeof(global::ZENTANOR.GRPC.CartesianReference), typeof(global::ZENTANOR.GRPC.EulerFormat), typeof(global::ZENTANOR.GRPC.ExternalAxisType), typeof(global::ZENTANOR.GRPC.FrameType), typeof(global::ZENTANOR.GRPC.MotionGroupType), typeof(global::ZENTANOR.GRPC.RobotStatus), typeof(global::ZENTANOR.GRPC.TaskType), }, null, new pbr::GeneratedClrTypeInfo[] {
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.AddRobotTaskReply), global::ZENTANOR.GRPC.AddRobotTaskReply.Parser, new[]{ "Status", "SimulationResultData" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.AddRobotTaskRequest), global::ZENTANOR.GRPC.AddRobotTaskRequest.Parser, new[]{ "Id", "RobotTask", "RobotSettings" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.GetRobotDataRequest), global::ZENTANOR.GRPC.GetRobotDataRequest.Parser, new[]{ "Id", "ExcludeGeometry" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.GetRobotDataReply), global::ZENTANOR.GRPC.GetRobotDataReply.Parser, new[]{ "Status", "RobotData", "RobotSettings", "Variables", "AxisPosition", "ToolFrame", "FlangeFrame", "RobotTransformations" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.GetSimulatedRobotStateRequest), global::ZENTANOR.GRPC.GetSimulatedRobotStateRequest.Parser, new[]{ "Id", "NormalizedState", "StreamUpdate", "OmitVariables" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.RobotFeedback), global::ZENTANOR.GRPC.RobotFeedback.Parser, new[]{ "Status", "HeartbeatData", "RobotStateData", "SettingsData", "PingData" }, new[]{ "DataPackage" }, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.SetupRobotReply), global::ZENTANOR.GRPC.SetupRobotReply.Parser, new[]{ "Status", "Id", "LicenseState", "RobotSettings" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.SetupRobotRequest), global::ZENTANOR.GRPC.SetupRobotRequest.Parser, new[]{ "ClientId", "SoftwareVersion", "RobotSetup" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.SubscribeRobotFeedbackRequest), global::ZENTANOR.GRPC.SubscribeRobotFeedbackRequest.Parser, new[]{ "Id" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.UpdateVariableReply), global::ZENTANOR.GRPC.UpdateVariableReply.Parser, new[]{ "Id", "Variables" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.UpdateVariableRequest), global::ZENTANOR.GRPC.UpdateVariableRequest.Parser, new[]{ "Id", "Var" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.Action), global::ZENTANOR.GRPC.Action.Parser, new[]{ "SetVariableAction", "WaitForVariableAction", "HoldAction", "PingAction", "InsertCodeAction" }, new[]{ "ActionNode" }, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.AxisMotion), global::ZENTANOR.GRPC.AxisMotion.Parser, new[]{ "Data", "Target" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.Base), global::ZENTANOR.GRPC.Base.Parser, new[]{ "BaseType", "BaseFrame", "BaseId" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.CartesianPosition), global::ZENTANOR.GRPC.CartesianPosition.Parser, new[]{ "Matrix", "Euler", "Cs", "Reference", "Parent", "Id" }, new[]{ "Frame" }, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.CartesianTarget), global::ZENTANOR.GRPC.CartesianTarget.Parser, new[]{ "Position", "Posture", "Speed", "Acceleration", "ExternalAxisValues", "Redundancy" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.CircularMotion), global::ZENTANOR.GRPC.CircularMotion.Parser, new[]{ "Data", "Targets" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.CoordinateSystem), global::ZENTANOR.GRPC.CoordinateSystem.Parser, new[]{ "Origin", "XAxis", "YAxis" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.CustomRobot), global::ZENTANOR.GRPC.CustomRobot.Parser, new[]{ "AxisCenter", "AxisDirection", "AxisSpeed", "AxisRangeMin", "AxisRangeMax", "Name", "ShortName", "Geometry", "RootCs", "FlangeCs", "PresetRobotClass", "KinematicsSolverClass" }, new[]{ "Name", "ShortName", "RootCs", "FlangeCs", "PresetRobotClass", "KinematicsSolverClass" }, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.End), global::ZENTANOR.GRPC.End.Parser, null, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.Euler), global::ZENTANOR.GRPC.Euler.Parser, new[]{ "X", "Y", "Z", "A", "B", "C", "Format" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.ExternalAxis), global::ZENTANOR.GRPC.ExternalAxis.Parser, new[]{ "ExternalAxisType", "Name", "ShortName", "RangeMin", "RangeMax", "Speed", "Orientation", "Position", "Geometry", "Data", "PresetExternalAxisClass" }, new[]{ "PresetExternalAxisClass" }, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.Flow), global::ZENTANOR.GRPC.Flow.Parser, new[]{ "IfElseFlow", "WhileFlow", "EndFlow" }, new[]{ "FlowNode" }, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.Heartbeat), global::ZENTANOR.GRPC.Heartbeat.Parser, new[]{ "Beat" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.Hold), global::ZENTANOR.GRPC.Hold.Parser, new[]{ "HoldMs" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.IfElse), global::ZENTANOR.GRPC.IfElse.Parser, new[]{ "Condition", "IfTrue", "IfFalse" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.InsertCode), global::ZENTANOR.GRPC.InsertCode.Parser, new[]{ "Code", "IsComment" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.Int4), global::ZENTANOR.GRPC.Int4.Parser, new[]{ "X", "Y", "Z", "W" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.JointTarget), global::ZENTANOR.GRPC.JointTarget.Parser, new[]{ "AxisValues", "Speed", "Acceleration", "ExternalAxisValues" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.LINMotion), global::ZENTANOR.GRPC.LINMotion.Parser, new[]{ "Data", "Target" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.Matrix4x4), global::ZENTANOR.GRPC.Matrix4x4.Parser, new[]{ "M11", "M12", "M13", "M14", "M21", "M22", "M23", "M24", "M31", "M32", "M33", "M34", "M41", "M42", "M43", "M44" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.Mesh), global::ZENTANOR.GRPC.Mesh.Parser, new[]{ "Faces", "Vertices", "Normals", "MeshColor" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.MetaData), global::ZENTANOR.GRPC.MetaData.Parser, new[]{ "Id", "Data" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { null, }),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.MotionCommand), global::ZENTANOR.GRPC.MotionCommand.Parser, new[]{ "AxisMotion", "CircularMotion", "PtpMotion", "LinMotion" }, new[]{ "Command" }, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.MotionGroup), global::ZENTANOR.GRPC.MotionGroup.Parser, new[]{ "MotionGroupType", "Commands", "Interpolation", "ToolId", "RobotBase", "Data" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.Ping), global::ZENTANOR.GRPC.Ping.Parser, new[]{ "Payload", "TimeMs" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.PolyMesh), global::ZENTANOR.GRPC.PolyMesh.Parser, new[]{ "Meshes", "CollisionConvexHull", "Transform", "Name" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.PTPMotion), global::ZENTANOR.GRPC.PTPMotion.Parser, new[]{ "Data", "Target" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.Robot), global::ZENTANOR.GRPC.Robot.Parser, new[]{ "PresetRobotClass", "CustomRobot", "RobotDriverClass", "FriendlyId", "ToolDictionary", "InitialBase", "CollisionGeometry", "ExternalAxes", "CellGeometry", "Data" }, new[]{ "RobotData" }, null, null, new pbr::GeneratedClrTypeInfo[] { null, }),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.RobotState), global::ZENTANOR.GRPC.RobotState.Parser, new[]{ "AxisPosition", "RobotTransformations", "ToolpathIndex", "ToolId", "ToolFrame", "RootFrame", "FlangeFrame", "AxisAlarm", "ExternalAxisAlarm", "Variables", "Data", "ConnectionFeedback", "TaskId", "CommandId", "RobotId", "Status" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { null, null, }),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.Settings), global::ZENTANOR.GRPC.Settings.Parser, new[]{ "SettingsDictionary" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { null, }),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.SetVariable), global::ZENTANOR.GRPC.SetVariable.Parser, new[]{ "NewState" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.ProgramFile), global::ZENTANOR.GRPC.ProgramFile.Parser, new[]{ "Name", "Content" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.SimulationResult), global::ZENTANOR.GRPC.SimulationResult.Parser, new[]{ "SimulationResults", "IsValid", "Time", "Code", "Data", "Files" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.SimulationResultUnit), global::ZENTANOR.GRPC.SimulationResultUnit.Parser, new[]{ "AxisValues", "Position", "Time", "Collision", "Singularity", "Outofreach", "ExternalAxisValues", "ExternalAxisOutofreach", "InterpolationFactor", "Id", "Alarm", "MotionType" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.Task), global::ZENTANOR.GRPC.Task.Parser, new[]{ "Payload", "Type", "Name", "Data" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.TaskPayload), global::ZENTANOR.GRPC.TaskPayload.Parser, new[]{ "FlowTask", "MotionGroupTask", "ActionTask" }, new[]{ "Payload" }, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.Tool), global::ZENTANOR.GRPC.Tool.Parser, new[]{ "ToolType", "Tcp", "ToolId", "ToolGeometry", "ToolRobotVariable" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.TransformationArray), global::ZENTANOR.GRPC.TransformationArray.Parser, new[]{ "Transformation" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.Variable), global::ZENTANOR.GRPC.Variable.Parser, new[]{ "Boolean", "Single", "Integer", "Text", "Name" }, new[]{ "VariableValue" }, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.VariableArray), global::ZENTANOR.GRPC.VariableArray.Parser, new[]{ "Variables" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.Vector3), global::ZENTANOR.GRPC.Vector3.Parser, new[]{ "X", "Y", "Z" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.WaitForVariable), global::ZENTANOR.GRPC.WaitForVariable.Parser, new[]{ "AwaitState" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::ZENTANOR.GRPC.While), global::ZENTANOR.GRPC.While.Parser, new[]{ "Condition", "Body" }, null, null, null, null)
            }));
    }
    #endregion
  }
}
#endregion Designer generated code
