/*
 * Callback receiving a raw picked pointer, with the picking event and panel state passed by
 * reference.
 */
namespace Hi.Native;

public unsafe delegate void picking_func_t(void* picked, ref picking_event_t e, ref panel_state_t state);
