namespace Device_Controller
{
    /// <summary>
    /// Codes the Job Server answers with. 0 is not a member: it means a job was handed out, or a
    /// result or image request was taken. PASS means no job is queued.
    /// </summary>
    public enum ActionCode
    {
        PASS = 1,
        ECNOTREGISTERED,
        ECMISSINGKEY,
        ECDECRYPTIONERROR,
        ECTRANSACTIONMISSING,
        ECDISABLEDMODE,
        NOPERMISSION
    }
}
