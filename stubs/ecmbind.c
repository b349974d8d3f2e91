/* A stand-in for lib/libecmbind.so, the native binding of bralatra.ethercat to an EtherCAT
 * master on bus hardware (not that library, and no bus). It simulates a bus of two CiA 402 drives
 * behind any interface name: slave states, CoE object dictionaries with SDO and complete access,
 * PDO mapping through 0x1600/0x1A00/0x1C12/0x1C13, the process image, and each drive's device
 * control (the statusword answers the controlword; actual values follow the targets while the
 * operation is enabled; leaving OPERATIONAL while enabled faults the drive).
 * bralatra.ethercat's project file builds it with gcc (-shared -fPIC) and copies it as lib/libecmbind.so next to
 * the program and the tests.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define SLAVES 2
#define MAXSUB 32
enum { INIT = 1, PRE_OP = 2, SAFE_OP = 4, OP = 8 };
enum { T_SINT = 2, T_INT = 3, T_DINT = 4, T_USINT = 5, T_UINT = 6, T_UDINT = 7 };
enum { VAR = 7, ARRAY = 8, RECORD = 9 };

typedef struct { uint16_t index; uint8_t code, maxsub, type, rw; const char *name; } object_t;
/* the dictionary; a RECORD/ARRAY has sub 0 USINT (number of entries) and entries of `type`;
   rw: writable by a single SDO write, the mapping objects are written by complete access */
static const object_t objects[] = {
	{ 0x1000, VAR, 0, T_UDINT, 0, "Device type" },
	{ 0x1600, RECORD, MAXSUB, T_UDINT, 0, "RxPDO mapping" },
	{ 0x1A00, RECORD, MAXSUB, T_UDINT, 0, "TxPDO mapping" },
	{ 0x1C12, ARRAY, 1, T_UINT, 0, "Sync manager 2 PDO assignment" },
	{ 0x1C13, ARRAY, 1, T_UINT, 0, "Sync manager 3 PDO assignment" },
	{ 0x2022, RECORD, 32, T_USINT, 1, "Digital outputs" },
	{ 0x603F, VAR, 0, T_UINT, 0, "Error code" },
	{ 0x6040, VAR, 0, T_UINT, 1, "Controlword" },
	{ 0x6041, VAR, 0, T_UINT, 0, "Statusword" },
	{ 0x6042, VAR, 0, T_INT, 1, "vl target velocity" },
	{ 0x6044, VAR, 0, T_INT, 0, "vl velocity actual value" },
	{ 0x6060, VAR, 0, T_SINT, 1, "Modes of operation" },
	{ 0x6061, VAR, 0, T_SINT, 0, "Modes of operation display" },
	{ 0x6064, VAR, 0, T_DINT, 0, "Position actual value" },
	{ 0x606C, VAR, 0, T_DINT, 0, "Velocity actual value" },
	{ 0x6071, VAR, 0, T_INT, 1, "Target torque" },
	{ 0x6077, VAR, 0, T_INT, 0, "Torque actual value" },
	{ 0x6078, VAR, 0, T_INT, 0, "Current actual value" },
	{ 0x607A, VAR, 0, T_DINT, 1, "Target position" },
	{ 0x6080, VAR, 0, T_UDINT, 1, "Max motor speed" },
	{ 0x60FF, VAR, 0, T_DINT, 1, "Target velocity" },
};
#define NOBJ (int)(sizeof(objects) / sizeof(objects[0]))
enum { O_1000, O_1600, O_1A00, O_1C12, O_1C13, O_2022, O_603F, O_6040, O_6041, O_6042, O_6044,
	O_6060, O_6061, O_6064, O_606C, O_6071, O_6077, O_6078, O_607A, O_6080, O_60FF };

typedef struct {
	uint16_t state;
	int64_t value[NOBJ][MAXSUB + 1];
	uint16_t last_cw;
	int out_offset, in_offset, out_bytes, in_bytes;
} slave_t;

static slave_t slaves[SLAVES + 1];
static int count, mapped, iomap_size;
static uint8_t iomap[8192];
typedef void (*cb_indices)(int slave, int index);
typedef void (*cb_descriptor)(int slave, int index, uint16_t datatype, uint16_t objectcode, int maxsub, uint16_t bitlength, const char *name);
typedef void (*cb_pdo)(uint16_t slave, uint16_t index, uint8_t sub, int offset, int bit, int bitlength);

static int bits(int type) { return type == T_SINT || type == T_USINT ? 8 : type == T_INT || type == T_UINT ? 16 : 32; }
static int type_of(int o, int sub) { return sub == 0 && objects[o].code != VAR ? T_USINT : objects[o].type; }
static int has(int s, int o) { return s >= 1 && s <= count && o >= 0 && (objects[o].index != 0x2022 || s == 1); }
static int find(int s, int index, int sub)
{
	for (int o = 0; o < NOBJ; o++)
		if (objects[o].index == index)
			return has(s, o) && sub <= objects[o].maxsub ? o : -1;
	return -1;
}

static int64_t get(const uint8_t *p, int type)
{
	switch (type) {
	case T_SINT: return (int8_t)p[0];
	case T_USINT: return p[0];
	case T_INT: return (int16_t)(p[0] | p[1] << 8);
	case T_UINT: return (uint16_t)(p[0] | p[1] << 8);
	case T_DINT: return (int32_t)((uint32_t)p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24);
	default: return (uint32_t)p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
	}
}
static void put(uint8_t *p, int type, int64_t v) { for (int i = 0; i < bits(type) / 8; i++) p[i] = (uint8_t)(v >> (8 * i)); }

/* one step of CiA 402 device control and of the simulated motor */
static void drive(slave_t *d)
{
#define V(o) d->value[o][0]
	uint16_t cw = (uint16_t)V(O_6040), sw = (uint16_t)V(O_6041);
	if (sw == 0x08) {
		if ((cw & 0x80) && !(d->last_cw & 0x80)) { sw = 0x40; V(O_603F) = 0; }
	} else if ((cw & 0x02) == 0) sw = 0x40;
	else if ((cw & 0x07) == 0x06) sw = sw == 0x40 || sw == 0x23 || sw == 0x27 ? 0x21 : sw;
	else if ((cw & 0x0F) == 0x07) sw = sw == 0x21 || sw == 0x27 ? 0x23 : sw;
	else if ((cw & 0x0F) == 0x0F) sw = sw == 0x21 ? 0x23 : sw == 0x23 ? 0x27 : sw;
	d->last_cw = cw;
	if (sw == 0x27 && d->state != OP) { sw = 0x08; V(O_603F) = 0x8700; }
	V(O_6041) = sw;
	V(O_6061) = V(O_6060);
	int on = sw == 0x27;
	V(O_6044) = on ? V(O_6042) : 0;
	V(O_606C) = on ? V(O_60FF) : 0;
	V(O_6077) = on && V(O_6060) == 10 ? V(O_6071) : 0;
	V(O_6078) = V(O_6077) < 0 ? -V(O_6077) : V(O_6077);
	V(O_6064) = on && V(O_6060) == 8 ? V(O_607A) : (int32_t)(V(O_6064) + V(O_606C) / 1000 + V(O_6044));
#undef V
}

int ecmbind_version(char *version) { return sprintf(version, "ecmbind stand-in 1.0 (simulated bus, %d CiA 402 drives)", SLAVES); }

int ecmbind_initialize(const char *ifname)
{
	if (!ifname || !*ifname)
		return 0;
	memset(slaves, 0, sizeof(slaves));
	for (int s = 1; s <= SLAVES; s++) {
		slaves[s].state = INIT;
		slaves[s].value[O_1000][0] = 0x00020192;
		slaves[s].value[O_6041][0] = 0x40;
		slaves[s].value[O_6080][0] = 3000;
		slaves[s].value[O_2022][0] = 32;
		slaves[s].value[O_1C12][0] = slaves[s].value[O_1C13][0] = 1;
		slaves[s].value[O_1C12][1] = 0x1600;
		slaves[s].value[O_1C13][1] = 0x1A00;
	}
	count = mapped = iomap_size = 0;
	return 1;
}

int ecmbind_config_init(void)
{
	count = SLAVES;
	mapped = 0;
	for (int s = 1; s <= count; s++) {
		slaves[s].state = PRE_OP;
		drive(&slaves[s]);
	}
	return count;
}

uint16_t ecmbind_get_slave_state(int slave)
{
	if (slave < 0 || slave > count)
		return 0;
	if (slave > 0)
		return slaves[slave].state;
	uint16_t low = OP;
	for (int s = 1; s <= count; s++)
		low = slaves[s].state < low ? slaves[s].state : low;
	return count ? low : 0;
}
uint16_t ecmbind_read_state(void) { return ecmbind_get_slave_state(0); }

int ecmbind_write_slave_state(int slave, uint16_t state)
{
	int n = 0;
	for (int s = 1; s <= count; s++) {
		if (slave && s != slave)
			continue;
		/* SAFE_OP needs a valid process data configuration, OP comes from SAFE_OP */
		if (state == INIT || state == PRE_OP || (state == SAFE_OP && mapped && slaves[s].state >= PRE_OP) || (state == OP && slaves[s].state >= SAFE_OP)) {
			slaves[s].state = state;
			n++;
		}
	}
	return n;
}

int ecmbind_sdo_read(int slave, int index, int sub, uint8_t *buffer, int size)
{
	int o = find(slave, index, sub), t = o < 0 ? 0 : type_of(o, sub);
	if (o < 0 || size < bits(t) / 8)
		return 0;
	put(buffer, t, slaves[slave].value[o][sub]);
	return bits(t) / 8;
}

int ecmbind_sdo_write(int slave, int index, int sub, const uint8_t *buffer, int size)
{
	int o = find(slave, index, sub), t = o < 0 ? 0 : type_of(o, sub);
	if (o < 0 || !objects[o].rw || (sub == 0 && objects[o].code != VAR) || size < bits(t) / 8)
		return 0;
	slaves[slave].value[o][sub] = get(buffer, t);
	drive(&slaves[slave]);
	return 1;
}

int ecmbind_sdo_write_ca(int slave, int index, int sub, const uint8_t *buffer, int size)
{
	int o = find(slave, index, 0), w = o < 0 ? 0 : bits(objects[o].type) / 8;
	if (o < 0 || sub != 0 || objects[o].code == VAR || slaves[slave].state != PRE_OP || size < 2 || buffer[0] > objects[o].maxsub || size < 2 + buffer[0] * w)
		return 0;
	for (int i = 1; i <= buffer[0]; i++) {
		int64_t e = get(buffer + 2 + (i - 1) * w, objects[o].type);
		int m = find(slave, (int)(e >> 16), (int)(e >> 8) & 0xFF);
		/* a mapping entry must name an object of the dictionary with its bit length,
		   an assignment a mapping object */
		if ((index == 0x1600 || index == 0x1A00) && (m < 0 || (e & 0xFF) != bits(type_of(m, (int)(e >> 8) & 0xFF))))
			return 0;
		if (index >= 0x1C12 && e != (index == 0x1C12 ? 0x1600 : 0x1A00))
			return 0;
	}
	for (int i = 0; i <= objects[o].maxsub; i++)
		slaves[slave].value[o][i] = i == 0 ? buffer[0] : i <= buffer[0] ? get(buffer + 2 + (i - 1) * w, objects[o].type) : 0;
	return 1;
}

int ecmbind_enumerate_servicedescriptors(int slave, cb_indices cb)
{
	int n = 0;
	for (int o = 0; o < NOBJ; o++)
		if (has(slave, o)) {
			cb(slave, objects[o].index);
			n++;
		}
	return n;
}

int ecmbind_read_objectdescription(int slave, int index, cb_descriptor cb)
{
	int o = find(slave, index, 0);
	if (o < 0)
		return 0;
	cb(slave, index, type_of(o, 0), objects[o].code, objects[o].maxsub, bits(type_of(o, 0)), objects[o].name);
	return 1;
}

int ecmbind_read_objectdescription_entry(uint16_t slave, uint16_t index, uint16_t sub, cb_descriptor cb)
{
	int o = find(slave, index, sub);
	char name[64];
	if (o < 0)
		return 0;
	if (objects[o].code == VAR)
		snprintf(name, sizeof(name), "%s", objects[o].name);
	else if (sub == 0)
		snprintf(name, sizeof(name), "Number of entries");
	else
		snprintf(name, sizeof(name), "%s %d", index == 0x2022 ? (sub == 31 ? "Relay" : sub == 32 ? "Enable" : "Output") : index < 0x1C00 ? "Mapping entry" : "PDO", sub);
	cb(slave, index, type_of(o, sub), objects[o].code, objects[o].maxsub, bits(type_of(o, sub)), name);
	return 1;
}

/* lays out the process image as the masters do: every slave's outputs, then every slave's inputs */
static int layout(cb_pdo cb)
{
	int offset = 0;
	for (int dir = 0; dir < 2; dir++)
		for (int s = 1; s <= count; s++) {
			int o = dir ? O_1A00 : O_1600, start = offset;
			for (int i = 1; i <= slaves[s].value[o][0]; i++) {
				int64_t e = slaves[s].value[o][i];
				if (cb)
					cb((uint16_t)s, (uint16_t)(e >> 16), (uint8_t)(e >> 8), offset, 0, (int)(e & 0xFF));
				offset += (int)(e & 0xFF) / 8;
			}
			*(dir ? &slaves[s].in_offset : &slaves[s].out_offset) = start;
			*(dir ? &slaves[s].in_bytes : &slaves[s].out_bytes) = offset - start;
		}
	return offset;
}

int ecmbind_config_map(void)
{
	iomap_size = layout(NULL);
	mapped = count > 0;
	return iomap_size;
}

int ecmbind_pdo_enumerate(cb_pdo cb) { return mapped ? (layout(cb), 1) : 0; }
void *ecmbind_get_iomap(void) { return iomap; }

int ecmbind_get_expected_wkc_size(void)
{
	int wkc = 0;
	for (int s = 1; mapped && s <= count; s++)
		wkc += (slaves[s].out_bytes ? 2 : 0) + (slaves[s].in_bytes ? 1 : 0);
	return wkc;
}

/* copies one direction of a slave's mapped entries between the image and its dictionary */
static void exchange(int s, int dir, uint8_t *image)
{
	int o = dir ? O_1A00 : O_1600, offset = dir ? slaves[s].in_offset : slaves[s].out_offset;
	for (int i = 1; i <= slaves[s].value[o][0]; i++) {
		int64_t e = slaves[s].value[o][i];
		int sub = (int)(e >> 8) & 0xFF, m = find(s, (int)(e >> 16), sub), t = type_of(m, sub);
		if (dir)
			put(image + offset, t, slaves[s].value[m][sub]);
		else
			slaves[s].value[m][sub] = get(image + offset, t);
		offset += bits(t) / 8;
	}
}

int ecmbind_processdata2(uint8_t *image, int size)
{
	if (!mapped || size < iomap_size)
		return 0;
	for (int s = 1; s <= count; s++) {
		if (slaves[s].state == OP)
			exchange(s, 0, image);
		drive(&slaves[s]);
		if (slaves[s].state >= SAFE_OP)
			exchange(s, 1, image);
	}
	memcpy(iomap, image, iomap_size);
	return ecmbind_get_expected_wkc_size();
}

int ecmbind_recover(void) { return ecmbind_get_expected_wkc_size(); }
